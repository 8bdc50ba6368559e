using System;
using System.Runtime.InteropServices;
using Godot;

namespace ArrowFlow.Platform;

/// <summary>
/// The few iOS calls this game needs, made directly through the objc runtime. Every call is
/// guarded by <see cref="IsIos"/>, and a missing runtime (<c>DllNotFoundException</c> or
/// <c>EntryPointNotFoundException</c>) counts as unsupported.
///
/// objc_msgSend is imported once per argument shape, each under its own name.
/// </summary>
public static class IosNative
{
    /// <summary>
    /// The system path of the objc runtime on Apple platforms; on other systems loading it throws
    /// DllNotFoundException.
    /// </summary>
    const string ObjC = "/usr/lib/libobjc.dylib";

    [DllImport(ObjC)] static extern IntPtr objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(ObjC)] static extern IntPtr sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    /// <summary>
    /// objc_msgSend takes whatever arguments the selector expects, so each shape gets its own typed
    /// import.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr receiver, IntPtr sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr receiver, IntPtr sel, IntPtr a, IntPtr b);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendUInts(IntPtr receiver, IntPtr sel, nuint a, nuint b);
    /// <summary>
    /// The Objective-C BOOL is one byte, so the return is marshalled as I1 rather than a four-byte
    /// bool.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] [return: MarshalAs(UnmanagedType.I1)] static extern bool SendBool(
        IntPtr receiver, IntPtr sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendUtf8(IntPtr receiver, IntPtr sel,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string s);

    /// <summary>
    /// Foundation's directory and domain enum values, passed as NSUInteger.
    /// </summary>
    const nuint DocumentDirectory = 9; // NSDocumentDirectory
    const nuint UserDomainMask = 1;    // NSUserDomainMask

    /// <summary>True when this is an actual iOS run (device or simulator), not Android or desktop.</summary>
    public static bool IsIos => OS.GetName() == "iOS";

    static IntPtr Sel(string name) => sel_registerName(name);

    static IntPtr SharedApplication() => Send(objc_getClass("UIApplication"), Sel("sharedApplication"));

    /// <summary>
    /// Switches the app icon to the named alternate icon; null restores the primary one. Returns
    /// whether iOS was asked. iOS shows a system alert on every change, so the name already in
    /// force is not set again.
    /// </summary>
    public static bool SetAlternateIcon(string name)
    {
        if (!IsIos) return false;
        try
        {
            IntPtr app = SharedApplication();
            // Devices or versions without alternate-icon support return false here before anything
            // is asked.
            if (app == IntPtr.Zero || !SendBool(app, Sel("supportsAlternateIcons"))) return false;

            // Setting the name already in force would still pop the alert.
            if (CurrentAlternateIcon(app) == name) return true;

            // A null pointer asks iOS for the primary icon.
            IntPtr ns = name == null ? IntPtr.Zero
                : SendUtf8(objc_getClass("NSString"), Sel("stringWithUTF8String:"), name);
            // No completion block is passed, so a refused change goes unreported and true only
            // means iOS was asked.
            Send(app, Sel("setAlternateIconName:completionHandler:"), ns, IntPtr.Zero);
            return true;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // objc runtime missing -- treat as unsupported.
            return false;
        }
    }

    static string CurrentAlternateIcon(IntPtr app)
    {
        IntPtr ns = Send(app, Sel("alternateIconName"));
        // UTF8String points into the NSString and is copied at once into a managed string.
        return ns == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(Send(ns, Sel("UTF8String")));
    }

    /// <summary>The app's Documents folder, for saving screenshots where the player can actually get them.</summary>
    public static string DocumentsDir()
    {
        if (!IsIos) return null;
        try
        {
            IntPtr fm = Send(objc_getClass("NSFileManager"), Sel("defaultManager"));
            IntPtr urls = fm == IntPtr.Zero ? IntPtr.Zero
                : SendUInts(fm, Sel("URLsForDirectory:inDomains:"), DocumentDirectory, UserDomainMask);
            // firstObject returns nil on an empty array, which ends up as a null result.
            IntPtr url = urls == IntPtr.Zero ? IntPtr.Zero : Send(urls, Sel("firstObject"));
            IntPtr path = url == IntPtr.Zero ? IntPtr.Zero : Send(url, Sel("path"));
            return path == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(Send(path, Sel("UTF8String")));
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }
}
