using BelneTor.Core.Abstractions;

namespace BelneTor.Capture;

/// <summary>A region of a captured frame, in frame pixels.</summary>
public readonly record struct CaptureRect(int X, int Y, int Width, int Height);

/// <summary>
/// The screen capture for this machine. Windows desktop duplication is not part of this build; the
/// X11 stand-in (stubs/X11ScreenCapture.cs) captures the X display instead.
/// </summary>
public static class ScreenCaptureFactory
{
    public static IScreenCapture Create() => new X11ScreenCapture();

    public static IReadOnlyList<MonitorInfo> GetMonitors() => X11ScreenCapture.GetMonitors();
}
