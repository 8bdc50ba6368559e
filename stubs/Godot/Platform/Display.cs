// Plain stand-in for the Godot engine (GodotSharp 4.6), written from the game's callers: DisplayServer (a windowed
// desktop display, as a player's run has: the screen and window are the root window's size, the clipboard is kept in memory, the virtual keyboard
// is accepted), RenderingServer, ClassDB.
using System;
using System.Linq;
using System.Reflection;

namespace Godot;

public static partial class DisplayServer
{
    public enum Feature : long
    {
        GlobalMenu = 0,
        Subwindows = 1,
        Touchscreen = 2,
        Mouse = 3,
        MouseWarp = 4,
        Clipboard = 5,
        VirtualKeyboard = 6,
        CursorShape = 7,
        CustomCursorShape = 8,
        NativeDialog = 9,
        Ime = 10,
        WindowTransparency = 11,
        Hidpi = 12,
        Icon = 13,
        NativeIcon = 14,
        Orientation = 15,
        SwapBuffers = 16,
        ClipboardPrimary = 18,
        TextToSpeech = 19,
        ExtendToTitle = 20,
        ScreenCapture = 21,
        StatusIndicator = 22,
        NativeHelp = 23,
        NativeDialogInput = 24,
        NativeDialogFile = 25,
        NativeDialogFileExtra = 26,
        WindowDrag = 27,
        ScreenExcludeFromCapture = 28,
        WindowEmbedding = 29,
        NativeDialogFileMime = 30,
        EmojiAndSymbolPicker = 31,
        NativeColorPicker = 32,
        SelfFittingWindows = 33,
        AccessibilityScreenReader = 34,
    }
    public enum HandleType : long
    {
        DisplayHandle = 0,
        WindowHandle = 1,
        WindowView = 2,
        OpenglContext = 3,
        EglDisplay = 4,
        EglConfig = 5,
    }
    public enum WindowMode : long
    {
        Windowed = 0,
        Minimized = 1,
        Maximized = 2,
        Fullscreen = 3,
        ExclusiveFullscreen = 4,
    }
    public enum VirtualKeyboardType : long
    {
        Default = 0,
        Multiline = 1,
        Number = 2,
        NumberDecimal = 3,
        Phone = 4,
        EmailAddress = 5,
        Password = 6,
        Url = 7,
    }
    public enum ScreenOrientation : long
    {
        Landscape = 0,
        Portrait = 1,
        ReverseLandscape = 2,
        ReversePortrait = 3,
        SensorLandscape = 4,
        SensorPortrait = 5,
        Sensor = 6,
    }

    public const long ScreenOfMainWindow = -1;
    public const long MainWindowId = 0;
    public const long InvalidWindowId = -1;

    private static string _clipboard = "";

    private static Vector2I RootSize => SceneTree.Current?.Root.Size ?? new Vector2I(
        (int)ProjectSettings.GetSetting("display/window/size/viewport_width", 720).AsInt64(),
        (int)ProjectSettings.GetSetting("display/window/size/viewport_height", 1280).AsInt64());

    /// <summary>
    /// Always X11 here; Godot gives the name of the display server actually in use.
    /// </summary>
    public static string GetName() => "X11";
    /// <summary>
    /// Only the clipboard is reported, so every other feature reads as missing, even ones Godot's
    /// desktop server has.
    /// </summary>
    public static bool HasFeature(Feature feature) => feature == Feature.Clipboard;
    public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
    public static string ClipboardGet() => _clipboard;
    public static bool ClipboardHas() => _clipboard.Length > 0;
    public static bool ClipboardHasImage() => false;
    /// <summary>
    /// The primary selection and the ordinary clipboard share one string here, so setting either
    /// overwrites both; on Linux Godot keeps the primary selection apart.
    /// </summary>
    public static void ClipboardSetPrimary(string clipboardPrimary) => _clipboard = clipboardPrimary ?? "";
    public static string ClipboardGetPrimary() => _clipboard;
    public static Rect2I GetDisplaySafeArea() => new(Vector2I.Zero, RootSize);
    public static int GetScreenCount() => 1;
    public static int GetPrimaryScreen() => 0;
    public static Vector2I ScreenGetPosition(int screen = -1) => Vector2I.Zero;
    public static Vector2I ScreenGetSize(int screen = -1) => RootSize;
    public static Rect2I ScreenGetUsableRect(int screen = -1) => new(Vector2I.Zero, RootSize);
    /// <summary>
    /// DPI, scale and refresh rate are fixed values here, not read from a monitor as in Godot.
    /// </summary>
    public static int ScreenGetDpi(int screen = -1) => 96;
    public static float ScreenGetScale(int screen = -1) => 1;
    public static float ScreenGetMaxScale() => 1;
    public static float ScreenGetRefreshRate(int screen = -1) => 60;
    /// <summary>
    /// Always portrait, and the setter below ignores its argument.
    /// </summary>
    public static ScreenOrientation ScreenGetOrientation(int screen = -1) => ScreenOrientation.Portrait;
    public static void ScreenSetOrientation(ScreenOrientation orientation, int screen = -1) { }
    public static bool IsTouchscreenAvailable() => OS.Mobile;
    public static long WindowGetNativeHandle(HandleType handleType, int windowId = 0) => 0;
    public static void WindowSetTitle(string title, int windowId = 0) { if (SceneTree.Current is { } t) t.Root.Title = title; }
    public static Vector2I WindowGetSize(int windowId = 0) => RootSize;
    public static void WindowSetSize(Vector2I size, int windowId = 0) { if (SceneTree.Current is { } t) t.Root.Size = size; }
    public static Vector2I WindowGetSizeWithDecorations(int windowId = 0) => RootSize;
    public static Vector2I WindowGetPosition(int windowId = 0) => Vector2I.Zero;
    /// <summary>
    /// Moving the window is ignored, and its position always reads as zero.
    /// </summary>
    public static void WindowSetPosition(Vector2I position, int windowId = 0) { }
    public static WindowMode WindowGetMode(int windowId = 0) => (WindowMode)(long)(SceneTree.Current?.Root.Mode ?? Window.ModeEnum.Windowed);
    public static void WindowSetMode(WindowMode mode, int windowId = 0) { if (SceneTree.Current is { } t) t.Root.Mode = (Window.ModeEnum)(long)mode; }
    public static int WindowGetCurrentScreen(int windowId = 0) => 0;
    public static Vector2I WindowGetMinSize(int windowId = 0) => Vector2I.Zero;
    public static void WindowSetMinSize(Vector2I minSize, int windowId = 0) { }
    public static Vector2I WindowGetMaxSize(int windowId = 0) => Vector2I.Zero;
    public static void WindowSetMaxSize(Vector2I maxSize, int windowId = 0) { }
    public static bool WindowIsFocused(int windowId = 0) => true;
    public static void WindowMoveToForeground(int windowId = 0) { }
    public static void WindowRequestAttention(int windowId = 0) { }
    public static void WindowSetImeActive(bool active, int windowId = 0) { }
    public static void WindowSetImePosition(Vector2I position, int windowId = 0) { }
    public static void WindowSetColor(Color color) { }
    public static void SetIcon(Image image) { }
    public static void VirtualKeyboardShow(string existingText, Rect2? position = null, VirtualKeyboardType type = VirtualKeyboardType.Default, int maxLength = -1, int cursorStart = -1, int cursorEnd = -1) { }
    public static void VirtualKeyboardHide() { }
    public static int VirtualKeyboardGetHeight() => 0;
    public static bool IsDarkMode() => false;
    public static bool IsDarkModeSupported() => false;
    public static Color GetAccentColor() => new(0, 0, 0, 0);
    public static Vector2I MouseGetPosition() => (Vector2I)(SceneTree.Current?.Root.GetMousePosition() ?? Vector2.Zero);
    public static MouseButtonMask MouseGetButtonState() => Input.GetMouseButtonMask();
    public static void CursorSetShape(long shape) { }
    public static void ScreenSetKeepOn(bool enable) { }
    public static bool ScreenIsKeptOn() => false;
}

public static partial class RenderingServer
{
    private static Color _clear = new(0.3f, 0.3f, 0.3f, 1);
    public static void SetDefaultClearColor(Color color) => _clear = color;
    public static Color GetDefaultClearColor() => _clear;
    public static void ForceDraw(bool swapBuffers = true, double frameStep = 0) { }
    public static void ForceSync() { }
    public static string GetVideoAdapterName() => "";
    public static string GetVideoAdapterVendor() => "";
    public static Rid CanvasItemCreate() => Rid.New();
    public static void FreeRid(Rid rid) { }
}

/// <summary>The engine classes by name: those this stand-in has.</summary>
public static partial class ClassDB
{
    private static Type? Find(string name)
        => typeof(GodotObject).Assembly.GetTypes().FirstOrDefault(t => t.Namespace == "Godot" && t.Name == (name == "Object" ? nameof(GodotObject) : name) && typeof(GodotObject).IsAssignableFrom(t));

    public static bool ClassExists(StringName @class) => Find(@class) != null;
    public static bool CanInstantiate(StringName @class) => Find(@class) is { IsAbstract: false } t && t.GetConstructor(Type.EmptyTypes) != null;
    public static bool IsParentClass(StringName @class, StringName inherits) => Find(@class) is { } t && Find(inherits) is { } p && p.IsAssignableFrom(t);
    /// <summary>
    /// Gives the C# base type's name, so a direct subclass of Object yields GodotObject where Godot
    /// gives Object.
    /// </summary>
    public static StringName GetParentClass(StringName @class) => Find(@class)?.BaseType?.Name ?? "";
    /// <summary>
    /// noInheritance is ignored, so inherited methods always count; Godot with noInheritance set
    /// looks at the class itself only.
    /// </summary>
    public static bool ClassHasMethod(StringName @class, StringName method, bool noInheritance = false) => Find(@class) is { } t && GodotObject.FindMethods(t, method).Length > 0;
    public static bool ClassHasSignal(StringName @class, StringName signal) => Find(@class) is { } t && t.GetEvents().Any(e => GodotObject.NameKey(e.Name) == GodotObject.NameKey(signal));

    public static Variant Instantiate(StringName @class)
    {
        var t = Find(@class);
        if (t == null || t.IsAbstract || t.GetConstructor(Type.EmptyTypes) == null) return default;
        return (GodotObject)Activator.CreateInstance(t)!;
    }
}
