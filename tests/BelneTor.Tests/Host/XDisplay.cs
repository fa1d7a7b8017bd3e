using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using BelneTor.Network;

namespace BelneTor.Tests.Host;

/// <summary>The host tests share the X display (DISPLAY, Xvfb in CI), so they run one at a time.</summary>
[CollectionDefinition("X display", DisableParallelization = true)]
public sealed class XDisplayCollection;

/// <summary>A plain X window of one colour at a known place, drawn by the X server itself.</summary>
internal sealed class TestWindow : IDisposable
{
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport("libX11.so.6")] private static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent,
        int x, int y, uint width, uint height, uint border, nuint borderPixel, nuint background);
    [DllImport("libX11.so.6")] private static extern int XStoreName(IntPtr display, IntPtr window, string name);
    [DllImport("libX11.so.6")] private static extern int XMapRaised(IntPtr display, IntPtr window);
    [DllImport("libX11.so.6")] private static extern int XSync(IntPtr display, bool discard);

    private readonly IntPtr _display;

    public TestWindow(string name, int x, int y, int width, int height, uint rgb)
    {
        _display = XOpenDisplay(IntPtr.Zero);
        Assert.True(_display != IntPtr.Zero, "no X display (DISPLAY)");
        Handle = XCreateSimpleWindow(_display, XDefaultRootWindow(_display), x, y, (uint)width, (uint)height, 0, 0, rgb);
        XStoreName(_display, Handle, name);
        XMapRaised(_display, Handle);
        XSync(_display, false);
    }

    public IntPtr Handle { get; }

    public void Dispose() => XCloseDisplay(_display);

    /// <summary>Two StreamConnections joined over loopback TCP.</summary>
    public static async Task<(StreamConnection A, StreamConnection B)> ConnectedPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (new StreamConnection(server.GetStream(), false), new StreamConnection(client.GetStream(), false));
    }

    /// <summary>Polls <paramref name="condition"/> until it holds or five seconds pass.</summary>
    public static async Task<bool> WaitForAsync(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < deadline; await Task.Delay(20))
            if (condition())
                return true;
        return condition();
    }
}
