using System;
using System.Runtime.InteropServices;
using ArrowFlow.UI;
using Godot;

namespace ArrowFlow.Platform;

/// <summary>
/// The OS share sheet, for sharing an arena invite link.
///
/// Godot's C# API exposes neither UIActivityViewController nor Windows.ApplicationModel.DataTransfer,
/// so both are reached directly through the objc runtime and WinRT's COM interfaces, with no plugin.
/// Everywhere else the link is copied to the clipboard.
/// </summary>
public static class NativeShare
{
    /// <summary>When set, Share reports what it was asked to share -- a test seam.</summary>
    internal static Action<string, string> SharedForTest;

    /// <summary>
    /// True when the OS sheet can be used (iOS, Windows 10 and later); false on every other platform
    /// and in headless runs, where <see cref="Share"/> falls back to the clipboard instead.
    /// </summary>
    public static bool IsNative => DisplayServer.GetName() != "headless"
        && (OS.GetName() == "iOS" || (OS.GetName() == "Windows" && OperatingSystem.IsWindowsVersionAtLeast(10)));

    /// <summary>
    /// Offers the link through the OS share sheet, carrying the text that says what it is. On
    /// platforms without one -- and when the sheet fails -- the link is copied instead.
    /// <paramref name="done"/> says whether the sheet was shown.
    /// </summary>
    public static void Share(string text, string url, Action<bool> done = null)
    {
        // Called before any platform check, so tests see the request even headless.
        SharedForTest?.Invoke(text, url);

        bool shared = false;
        if (IsNative)
        {
            try
            {
                // Anything thrown by the interop is caught here, so a failing sheet falls through
                // to the clipboard.
                shared = OS.GetName() == "iOS" ? ShowIos(text, url) : ShowWindows(text, url);
            }
            catch (Exception e)
            {
                GD.PushWarning($"NativeShare: the share sheet failed, copying the link instead ({e.GetType().Name}: {e.Message})");
            }
        }

        // Copies also when the platform has a sheet but showing it returned false.
        if (!shared)
            ArenaLobbyScreen.CopyToClipboard(url);
        done?.Invoke(shared);
    }

    // --- iOS: UIActivityViewController, presented over the top of the key window ---

    static IntPtr Sel(string name) => sel_registerName(name);

    /// <summary>
    /// stringWithUTF8String: returns an autoreleased string, so these items need no release here.
    /// </summary>
    static IntPtr NSString(string s) => SendUtf8(objc_getClass("NSString"), Sel("stringWithUTF8String:"), s);

    static bool ShowIos(string text, string url)
    {
        IntPtr app = Send(objc_getClass("UIApplication"), Sel("sharedApplication"));
        if (app == IntPtr.Zero) return false;

        // Without a key window, fall back to the app delegate's window.
        IntPtr window = Send(app, Sel("keyWindow"));
        if (window == IntPtr.Zero)
        {
            IntPtr sceneDelegate = Send(app, Sel("delegate"));
            // respondsToSelector: is checked first, since sending an unknown selector to the
            // delegate would raise an Objective-C exception.
            if (sceneDelegate != IntPtr.Zero && SendBool(sceneDelegate, Sel("respondsToSelector:"), Sel("window")))
                window = Send(sceneDelegate, Sel("window"));
        }

        IntPtr root = window == IntPtr.Zero ? IntPtr.Zero : Send(window, Sel("rootViewController"));
        if (root == IntPtr.Zero) return false;

        // A controller already presented must not have the share sheet presented behind it.
        for (IntPtr presented; (presented = Send(root, Sel("presentedViewController"))) != IntPtr.Zero;)
            root = presented;

        IntPtr textItem = NSString(text);
        IntPtr nsUrl = Send(objc_getClass("NSURL"), Sel("URLWithString:"), NSString(url));
        // URLWithString: gives nil for a string it cannot parse; the link then travels inside the
        // text as one item.
        var items = nsUrl != IntPtr.Zero ? new[] { textItem, nsUrl } : new[] { NSString(text + " " + url) };
        // A nil element would cut arrayWithObjects:count: short or crash it, so any nil item
        // abandons the sheet.
        if (Array.IndexOf(items, IntPtr.Zero) >= 0) return false;

        IntPtr array = SendArray(objc_getClass("NSArray"), Sel("arrayWithObjects:count:"), items, (nuint)items.Length);
        IntPtr controllerClass = objc_getClass("UIActivityViewController");
        if (array == IntPtr.Zero || controllerClass == IntPtr.Zero) return false;

        // alloc/init yields an owned reference, unlike the autoreleased objects above, hence the
        // release further down.
        IntPtr controllerAlloc = Send(controllerClass, Sel("alloc"));
        IntPtr controller = Send(controllerAlloc, Sel("initWithActivityItems:applicationActivities:"),
            array, IntPtr.Zero);
        if (controller == IntPtr.Zero) return false;

        // iPad anchors the sheet to a source view
        IntPtr popover = Send(controller, Sel("popoverPresentationController"));
        IntPtr rootView = Send(root, Sel("view"));
        if (popover != IntPtr.Zero && rootView != IntPtr.Zero)
        {
            Send(popover, Sel("setSourceView:"), rootView);
            var bounds = SendGetRect(rootView, Sel("bounds"));
            SendSetRect(popover, Sel("setSourceRect:"),
                new CGRect { X = bounds.W / 2, Y = bounds.H - 1, W = 1, H = 1 });
        }

        SendPresent(root, Sel("presentViewController:animated:completion:"), controller, true, IntPtr.Zero);

        // the presenting view controller holds the sheet while it is on screen
        Send(controller, Sel("release"));
        return true;
    }

    // --- Windows: DataTransferManager, invoked when the sheet pulls what to share ---

    static readonly Guid IidDataTransferManagerInterop = new Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8");
    static readonly Guid IidDataTransferManager = new Guid("a5caee9b-8708-49d1-8d36-67d25a8da00c");
    static readonly Guid IidDataPackage2 = new Guid("041c1fe9-2409-45e1-a538-4c53eeee04a7");
    static readonly Guid IidUriFactory = new Guid("44a9796f-723e-4fdf-a218-033e75b0c084");
    static readonly Guid IidDataRequestedHandler = new Guid("ec6f9cc8-46d0-5e0e-b4d2-7d7773ae37a0");
    static readonly Guid IidUnknown = new Guid("00000000-0000-0000-C000-000000000046");
    static readonly Guid IidAgileObject = new Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90");

    /// <summary>
    /// Written just before the sheet opens and read later by OnDataRequested, which Windows calls
    /// after ShowShareUIForWindow.
    /// </summary>
    static string _title = "", _url = "";

    /// <summary>
    /// The DataRequested handler, handed to Windows as a hand-built COM object: a vtable of
    /// QueryInterface, AddRef, Release and Invoke. It answers for the handler interface, IUnknown and
    /// IAgileObject, ignores reference counting and is never freed -- one is kept for the whole run.
    /// </summary>
    static IntPtr _handler;

    /// <summary>
    /// Kept in static fields so the delegates, and thus the function pointers in the vtable, are
    /// never collected.
    /// </summary>
    static readonly QueryInterfaceFn HandlerQueryInterface = OnQueryInterface;
    /// <summary>
    /// AddRef and Release both return 1 and free nothing, because the object lives for the whole
    /// run.
    /// </summary>
    static readonly RefCountFn HandlerRefCount = _ => 1; // never asked to free it
    static readonly InvokeFn HandlerInvoke = OnDataRequested;

    static IntPtr Handler()
    {
        if (_handler != IntPtr.Zero) return _handler;

        // Four entries in IUnknown order followed by Invoke; the order must match what Windows
        // calls through.
        IntPtr vtbl = Marshal.AllocHGlobal(4 * IntPtr.Size);
        Marshal.WriteIntPtr(vtbl, 0 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(HandlerQueryInterface));
        Marshal.WriteIntPtr(vtbl, 1 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(HandlerRefCount));
        Marshal.WriteIntPtr(vtbl, 2 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(HandlerRefCount));
        Marshal.WriteIntPtr(vtbl, 3 * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(HandlerInvoke));

        // A COM object is a pointer to its vtable, so one pointer-sized block is the whole object.
        IntPtr obj = Marshal.AllocHGlobal(IntPtr.Size);
        Marshal.WriteIntPtr(obj, vtbl);
        return _handler = obj;
    }

    /// <summary>An activation factory for a WinRT runtime class, released by the caller.</summary>
    static IntPtr ActivationFactory(string className, Guid iid)
    {
        IntPtr factory = IntPtr.Zero;
        // On failure the factory stays zero, which callers treat as unavailable.
        WithHString(className, h => RoGetActivationFactory(h, ref iid, out factory));
        return factory;
    }

    /// <summary>
    /// Shows the Windows share UI over the game's window, registering the DataRequested handler
    /// once for each window it is shown over.
    /// </summary>
    static bool ShowWindows(string text, string url)
    {
        IntPtr hwnd = (IntPtr)DisplayServer.WindowGetNativeHandle(
            DisplayServer.HandleType.WindowHandle);
        if (hwnd == IntPtr.Zero) return false;

        _title = text;
        _url = url;

        // The result is ignored; an apartment already initialised by an earlier call or by the
        // engine is acceptable.
        RoInitialize(0);
        IntPtr interop = ActivationFactory("Windows.ApplicationModel.DataTransfer.DataTransferManager",
            IidDataTransferManagerInterop);
        if (interop == IntPtr.Zero) return false;

        try
        {
            // A manager is bound to a single window, so the handler is registered again only when
            // the native handle changes.
            if (_managerWindow != hwnd)
            {
                Guid iid = IidDataTransferManager;
                if (Slot<GetForWindowFn>(interop, SlotGetForWindow)(interop, hwnd, ref iid, out IntPtr manager) < 0
                    || manager == IntPtr.Zero) return false;

                // The registration token is unused -- the handler stays for the whole run.
                long regToken;
                if (Slot<AddHandlerFn>(manager, SlotAddDataRequested)(manager, Handler(), out regToken) < 0)
                {
                    Release(manager);
                    return false;
                }

                // Drops the manager of the previous window; Release ignores zero on the first run.
                Release(_manager);
                _manager = manager;
                _managerWindow = hwnd;
            }

            // A negative HRESULT gives false, and Share then copies the link.
            return Slot<PtrFn>(interop, SlotShowShareUiForWindow)(interop, hwnd) >= 0;
            // _manager is deliberately not released: the handler stays registered for the window's life
        }
        finally
        {
            // The interop factory is needed only for this call, unlike the manager kept in
            // _manager.
            Release(interop);
        }
    }

    static IntPtr _manager, _managerWindow;

    /// <summary>Fills the share data when Windows asks for it: title, description, text and web link.</summary>
    static int OnDataRequested(IntPtr self, IntPtr sender, IntPtr args)
    {
        IntPtr request = IntPtr.Zero, package = IntPtr.Zero, properties = IntPtr.Zero,
            package2 = IntPtr.Zero, uri = IntPtr.Zero;
        try
        {
            // Returning early still runs finally, which releases whatever has been obtained so
            // far.
            if (Slot<OutPtrFn>(args, SlotGetRequest)(args, out request) < 0 || request == IntPtr.Zero) return default;
            if (Slot<OutPtrFn>(request, SlotGetData)(request, out package) < 0 || package == IntPtr.Zero) return default;

            // The title and description label the sheet's preview.
            if (Slot<OutPtrFn>(package, SlotGetProperties)(package, out properties) >= 0 && properties != IntPtr.Zero)
            {
                WithHString(_title, h => Slot<PtrFn>(properties, SlotPutTitle)(properties, h));
                // The description is a fixed text, not taken from the shared content.
                WithHString("puzzle-game.example", h => Slot<PtrFn>(properties, SlotPutDescription)(properties, h));
            }

            // The plain text carries both title and link, for targets that take only text.
            WithHString(_title + " " + _url, h => Slot<PtrFn>(package, SlotSetText)(package, h));

            IntPtr uriFactory = ActivationFactory("Windows.Foundation.Uri", IidUriFactory);
            if (uriFactory != IntPtr.Zero)
            {
                WithHString(_url, h => Slot<OutPtrOfHStringFn>(uriFactory, SlotCreateUri)(uriFactory, h, out uri));
                Release(uriFactory);
            }

            Guid iid = IidDataPackage2;
            // SetWebLink lives on IDataPackage2, so it is fetched through QueryInterface, slot 0.
            if (uri != IntPtr.Zero
                && Slot<QueryInterfaceFn>(package, 0)(package, ref iid, out package2) >= 0
                && package2 != IntPtr.Zero)
            {
                Slot<PtrFn>(package2, SlotSetWebLink)(package2, uri);
            }
        }
        catch (Exception e)
        {
            GD.PushWarning($"NativeShare: filling the Windows share data failed ({e.GetType().Name}: {e.Message})");
        }
        finally
        {
            // Released in the reverse order of acquiring; Release ignores zero pointers.
            Release(uri);
            Release(package2);
            Release(properties);
            Release(package);
            Release(request);
        }
        // Always reports success, even after a caught failure, so the sheet is never given an
        // error HRESULT.
        return 0;
    }

    static int OnQueryInterface(IntPtr self, ref Guid iid, out IntPtr result)
    {
        // IAgileObject is claimed so the handler may be called from any thread without
        // marshalling.
        bool wanted = iid == IidDataRequestedHandler || iid == IidUnknown || iid == IidAgileObject;
        result = wanted ? self : IntPtr.Zero;
        return wanted ? 0 /* S_OK */ : -2147467262 /* E_NOINTERFACE */;
    }

    static void WithHString(string s, Func<IntPtr, int> use)
    {
        // The HString length counts UTF-16 code units, which is what string.Length gives.
        if (WindowsCreateString(s, s.Length, out IntPtr h) < 0) return;
        try { use(h); }
        finally { WindowsDeleteString(h); }
    }

    /// <summary>Reads a vtable entry as a delegate.</summary>
    static T Slot<T>(IntPtr comObject, int slot) where T : Delegate
    {
        IntPtr vtbl = Marshal.ReadIntPtr(comObject);
        // The function is read out of the object's own vtable at each call, not cached.
        return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size));
    }

    static void Release(IntPtr comObject)
    {
        if (comObject != IntPtr.Zero)
            Slot<RefCountFn>(comObject, SlotRelease)(comObject);
    }

    const string ObjC = "/usr/lib/libobjc.dylib";

    #region objc

    [DllImport(ObjC)] static extern IntPtr objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(ObjC)] static extern IntPtr sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr receiver, IntPtr sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr receiver, IntPtr sel, IntPtr a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr Send(IntPtr receiver, IntPtr sel, IntPtr a, IntPtr b);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] [return: MarshalAs(UnmanagedType.I1)] static extern bool SendBool(IntPtr receiver, IntPtr sel, IntPtr a);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendUtf8(IntPtr receiver, IntPtr sel,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string s);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern IntPtr SendArray(IntPtr receiver, IntPtr sel, IntPtr[] objects, nuint count);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern CGRect SendGetRect(IntPtr receiver, IntPtr sel);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern void SendSetRect(IntPtr receiver, IntPtr sel, CGRect rect);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] static extern void SendPresent(IntPtr receiver, IntPtr sel, IntPtr controller,
        [MarshalAs(UnmanagedType.I1)] bool animated, IntPtr completion);

    struct CGRect { public double X, Y, W, H; }

    #endregion

    #region windows

    [DllImport("combase.dll")] static extern int RoInitialize(int initType);
    [DllImport("combase.dll")] static extern int RoGetActivationFactory(
        IntPtr classId, ref Guid iid, out IntPtr factory);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] static extern int WindowsCreateString(
        string source, int length, out IntPtr hstring);
    [DllImport("combase.dll")] static extern int WindowsDeleteString(IntPtr hstring);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetForWindowFn(
        IntPtr self, IntPtr hwnd, ref Guid iid, out IntPtr result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int AddHandlerFn(
        IntPtr self, IntPtr handler, out long token);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int InvokeFn(IntPtr self, IntPtr sender, IntPtr args);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate uint RefCountFn(IntPtr self);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int PtrFn(IntPtr self, IntPtr arg);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OutPtrFn(IntPtr self, out IntPtr result);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int OutPtrOfHStringFn(IntPtr self, IntPtr hstring, out IntPtr result);

    // Vtable slots: IUnknown 0..2, IInspectable 3..5
    const int SlotRelease = 2, SlotGetForWindow = 3, SlotShowShareUiForWindow = 4, SlotAddDataRequested = 6;
    const int SlotGetRequest = 6, SlotGetData = 6, SlotGetProperties = 7, SlotSetText = 16, SlotSetWebLink = 7;
    const int SlotPutTitle = 7, SlotPutDescription = 9, SlotCreateUri = 6;

    #endregion
}
