// Stand-in support: the libX11 / libXtst calls the X11 stand-ins below share (X11ScreenCapture,
// X11InputSimulator, X11WindowList, X11Cursor). On Windows these facilities are user32/DXGI; here
// the display named by DISPLAY (Xvfb in CI) is used instead.
using System.Runtime.InteropServices;

namespace BelneTor.Stubs;

internal static unsafe class X11
{
    private const string Lib = "libX11.so.6";
    private const string Tst = "libXtst.so.6";

    [DllImport(Lib)] public static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport(Lib)] public static extern int XCloseDisplay(IntPtr display);
    [DllImport(Lib)] public static extern int XDefaultScreen(IntPtr display);
    [DllImport(Lib)] public static extern IntPtr XRootWindow(IntPtr display, int screen);
    [DllImport(Lib)] public static extern int XDisplayWidth(IntPtr display, int screen);
    [DllImport(Lib)] public static extern int XDisplayHeight(IntPtr display, int screen);
    [DllImport(Lib)] public static extern IntPtr XGetImage(IntPtr display, IntPtr drawable, int x, int y,
        uint width, uint height, nuint planeMask, int format);
    [DllImport(Lib)] public static extern int XFree(IntPtr data);
    [DllImport(Lib)] public static extern int XSync(IntPtr display, bool discard);
    [DllImport(Lib)] public static extern byte XKeysymToKeycode(IntPtr display, nuint keysym);
    [DllImport(Lib)] public static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root,
        out IntPtr parent, out IntPtr children, out uint count);
    [DllImport(Lib)] public static extern int XFetchName(IntPtr display, IntPtr window, out IntPtr name);
    [DllImport(Lib)] public static extern int XGetWindowAttributes(IntPtr display, IntPtr window, byte* attributes);
    [DllImport(Lib)] public static extern bool XTranslateCoordinates(IntPtr display, IntPtr src, IntPtr dest,
        int srcX, int srcY, out int destX, out int destY, out IntPtr child);
    [DllImport(Lib)] public static extern bool XQueryPointer(IntPtr display, IntPtr window, out IntPtr root,
        out IntPtr child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);
    [DllImport(Lib)] public static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport(Lib)] public static extern int XGetWindowProperty(IntPtr display, IntPtr window, IntPtr property,
        nint offset, nint length, bool delete, IntPtr reqType, out IntPtr actualType, out int actualFormat,
        out nuint items, out nuint bytesAfter, out IntPtr data);
    [DllImport(Lib)] public static extern IntPtr XSetErrorHandler(delegate* unmanaged<IntPtr, IntPtr, int> handler);
    [DllImport(Tst)] public static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, nuint delay);
    [DllImport(Tst)] public static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, nuint delay);
    [DllImport(Tst)] public static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, nuint delay);

    public const int ZPixmap = 2;
    public const uint ControlMask = 1 << 2;

    private static readonly object Gate = new();
    private static IntPtr s_display;

    /// <summary>Opens a connection to the display named by DISPLAY, or returns zero when there is none
    /// (no DISPLAY, no server, or no libX11). Errors on windows that vanish between calls are ignored
    /// rather than ending the process, as Xlib's default handler would.</summary>
    public static IntPtr Open()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return IntPtr.Zero;
        try
        {
            var display = XOpenDisplay(IntPtr.Zero);
            if (display != IntPtr.Zero)
                XSetErrorHandler(&IgnoreError);
            return display;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return IntPtr.Zero; }
    }

    [UnmanagedCallersOnly]
    private static int IgnoreError(IntPtr display, IntPtr error) => 0;

    /// <summary>Runs <paramref name="use"/> on one connection shared by the process's short calls
    /// (pointer, keys, window list), one caller at a time; <paramref name="fallback"/> without a display.</summary>
    public static T Use<T>(Func<IntPtr, T> use, T fallback)
    {
        lock (Gate)
        {
            if (s_display == IntPtr.Zero)
                s_display = Open();
            return s_display == IntPtr.Zero ? fallback : use(s_display);
        }
    }

    public static IntPtr DefaultRoot(IntPtr display) => XRootWindow(display, XDefaultScreen(display));
}
