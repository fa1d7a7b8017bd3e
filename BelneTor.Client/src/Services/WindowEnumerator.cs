using System.Diagnostics;

namespace BelneTor.Client.Services;

/// <summary>
/// Lists the windows a recording or a studio source can follow, and where each one is on the screen.
/// The Windows window list (EnumWindows/DWM) is not part of this build; the X11 stand-in
/// (stubs/X11WindowList.cs) lists the X display's top-level windows instead.
/// </summary>
public static class WindowEnumerator
{
    public sealed class WindowInfo
    {
        public required IntPtr Handle { get; init; }
        public required string Title { get; init; }
        public required string ProcessName { get; init; }

        public override string ToString() => $"{ProcessName} — {Title}";
    }

    /// <summary>Window rectangle in desktop pixels; empty when the window is gone.</summary>
    public readonly record struct WindowBounds(int Left, int Top, int Width, int Height);

    public static List<WindowInfo> GetVisibleWindows() =>
        X11WindowList.GetNamedTopLevel()
            .Select(w => new WindowInfo { Handle = w.Handle, Title = w.Title, ProcessName = ProcessNameOf(w.ProcessId) })
            .ToList();

    public static WindowBounds GetWindowBounds(IntPtr handle)
    {
        var (x, y, width, height) = X11WindowList.GetBounds(handle);
        return new WindowBounds(x, y, width, height);
    }

    private static string ProcessNameOf(int processId)
    {
        if (processId <= 0) return "";
        try
        {
            using var process = Process.GetProcessById(processId);
            return process.ProcessName;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException)
        {
            return "";
        }
    }
}
