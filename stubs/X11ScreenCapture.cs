// Stand-in for the Windows desktop-duplication (DXGI) screen capture behind ScreenCaptureFactory:
// grabs the X screen named by DISPLAY with XGetImage and hands it on as BGRA. One monitor, the X
// screen itself.
using System.Runtime.InteropServices;
using BelneTor.Core.Abstractions;
using BelneTor.Stubs;

namespace BelneTor.Capture;

public sealed unsafe class X11ScreenCapture : IScreenCapture
{
    private IntPtr _display;
    private IntPtr _root;

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int OriginX => 0;
    public int OriginY => 0;
    public string? LastError { get; private set; }

    public static IReadOnlyList<MonitorInfo> GetMonitors()
    {
        var display = X11.Open();
        if (display == IntPtr.Zero)
            return [];
        try
        {
            int screen = X11.XDefaultScreen(display);
            return
            [
                new MonitorInfo
                {
                    Index = 0,
                    Name = $"X ekranı {Environment.GetEnvironmentVariable("DISPLAY")}",
                    Width = X11.XDisplayWidth(display, screen),
                    Height = X11.XDisplayHeight(display, screen),
                    IsPrimary = true,
                },
            ];
        }
        finally { X11.XCloseDisplay(display); }
    }

    public bool Initialize(int monitorIndex = 0)
    {
        if (monitorIndex != 0)
            return false;
        if (_display == IntPtr.Zero)
            _display = X11.Open();
        if (_display == IntPtr.Zero)
        {
            LastError = "X ekranına bağlanılamadı (DISPLAY)";
            return false;
        }
        int screen = X11.XDefaultScreen(_display);
        _root = X11.XRootWindow(_display, screen);
        Width = X11.XDisplayWidth(_display, screen);
        Height = X11.XDisplayHeight(_display, screen);
        LastError = null;
        return true;
    }

    public bool TryCaptureRaw(TimeSpan timeout, byte[] destination)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(destination.Length, Width * Height * 4, nameof(destination));
        var image = _display == IntPtr.Zero ? IntPtr.Zero
            : X11.XGetImage(_display, _root, 0, 0, (uint)Width, (uint)Height, nuint.MaxValue, X11.ZPixmap);
        if (image == IntPtr.Zero)
        {
            LastError ??= "X ekran görüntüsü alınamadı";
            // A failed grab waits out the timeout, as a capture with no new frame would.
            Thread.Sleep(timeout);
            return false;
        }
        try
        {
            // XImage: bytes_per_line at 44, bits_per_pixel at 48, data at 16.
            var bytes = (byte*)image;
            int stride = *(int*)(bytes + 44);
            if (*(int*)(bytes + 48) != 32)
            {
                LastError = "X ekranı 32 bit değil";
                return false;
            }
            var data = *(byte**)(bytes + 16);
            fixed (byte* destinationStart = destination)
            {
                var dst = (uint*)destinationStart;
                for (int y = 0; y < Height; y++)
                {
                    var src = (uint*)(data + (long)y * stride);
                    // The server gives BGRX; the unused byte becomes opaque alpha.
                    for (int x = 0; x < Width; x++)
                        *dst++ = src[x] | 0xFF000000;
                }
            }
            return true;
        }
        finally
        {
            // XDestroyImage is a macro over the image's own destroy function (f.destroy_image at 96).
            ((delegate* unmanaged<IntPtr, int>)*(IntPtr*)((byte*)image + 96))(image);
        }
    }

    public CapturedFrame CaptureFrame(TimeSpan timeout) =>
        throw new NotSupportedException("Sıkıştırılmış kare bu yakalayıcıda yok; TryCaptureRaw kullanılır");

    public void ForceKeyFrame() { }

    public void Dispose()
    {
        if (_display != IntPtr.Zero)
            X11.XCloseDisplay(_display);
        _display = IntPtr.Zero;
    }
}
