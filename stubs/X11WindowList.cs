// Stand-in for the Windows window list and bounds (EnumWindows / DwmGetWindowAttribute) behind
// WindowEnumerator: the mapped top-level windows with a name on the display named by DISPLAY, and
// their place on the screen.
using System.Runtime.InteropServices;
using BelneTor.Stubs;

namespace BelneTor.Client.Services;

internal static unsafe class X11WindowList
{
    private const int IsViewable = 2;
    private static readonly IntPtr XaCardinal = 6;

    /// <summary>Mapped top-level windows that have a name, bottom to top, with the owning process id
    /// from _NET_WM_PID (0 when the window does not say).</summary>
    public static List<(IntPtr Handle, string Title, int ProcessId)> GetNamedTopLevel() => X11.Use(display =>
    {
        var result = new List<(IntPtr, string, int)>();
        if (X11.XQueryTree(display, X11.DefaultRoot(display), out _, out _, out var children, out uint count) == 0)
            return result;
        var pidAtom = X11.XInternAtom(display, "_NET_WM_PID", false);
        // XWindowAttributes is 136 bytes; map_state sits at 92.
        var attributes = stackalloc byte[136];
        for (int i = 0; i < count; i++)
        {
            var window = ((IntPtr*)children)[i];
            if (X11.XGetWindowAttributes(display, window, attributes) == 0 || *(int*)(attributes + 92) != IsViewable)
                continue;
            if (X11.XFetchName(display, window, out var name) == 0 || name == IntPtr.Zero)
                continue;
            var title = Marshal.PtrToStringUTF8(name) ?? "";
            X11.XFree(name);
            if (title.Length == 0)
                continue;
            int pid = 0;
            if (X11.XGetWindowProperty(display, window, pidAtom, 0, 1, false, XaCardinal, out _, out int format,
                    out nuint items, out _, out var data) == 0 && data != IntPtr.Zero)
            {
                if (format == 32 && items == 1)
                    pid = (int)*(nint*)data;
                X11.XFree(data);
            }
            result.Add((window, title, pid));
        }
        if (children != IntPtr.Zero)
            X11.XFree(children);
        return result;
    }, new List<(IntPtr, string, int)>());

    /// <summary>The window's rectangle in root (desktop) pixels; empty when it is gone.</summary>
    public static (int X, int Y, int Width, int Height) GetBounds(IntPtr window) => X11.Use(display =>
    {
        var attributes = stackalloc byte[136];
        if (X11.XGetWindowAttributes(display, window, attributes) == 0)
            return (0, 0, 0, 0);
        X11.XTranslateCoordinates(display, window, X11.DefaultRoot(display), 0, 0, out int x, out int y, out _);
        return (x, y, *(int*)(attributes + 8), *(int*)(attributes + 12));
    }, (0, 0, 0, 0));
}
