using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BelneTor.Client.Services;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Protocol;
using BelneTor.Network;

namespace BelneTor.Tests.Viewer;

/// <summary>Host and viewer sessions joined over a loopback TCP link, the host's input recorded.</summary>
internal sealed class SessionPair : IAsyncDisposable
{
    public RemoteSession Host { get; }
    public RemoteSession Viewer { get; }
    public RecordingInput Input { get; } = new();

    private SessionPair(RemoteSession host, RemoteSession viewer)
    {
        Host = host;
        Viewer = viewer;
    }

    public static async Task<SessionPair> StartAsync(int screenWidth = 1920, int screenHeight = 1080)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // Port 0 lets the OS pick a free port. The connect is started before the accept is
        // awaited, so the accept has a pending connection to take.
        var connect = client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await listener.AcceptTcpClientAsync();
        await connect;
        // Only one connection is needed. Stopping the listener leaves the accepted client open.
        listener.Stop();

        var host = new RemoteSession(new StreamConnection(server.GetStream(), false), "s1", "123456789",
            ConnectionPermissions.All, isHost: true) { Screen = new ScreenArea(0, 0, screenWidth, screenHeight) };
        var viewer = new RemoteSession(new StreamConnection(client.GetStream(), false), "s1", "remote-host",
            ConnectionPermissions.All, isHost: false);
        var pair = new SessionPair(host, viewer);
        // The host's injector is the machine's own; the test watches what would be injected instead.
        typeof(RemoteSession).GetField("_inputSimulator", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(host, pair.Input);
        // The recorder is in place before Start, so even the first input that arrives is recorded.
        host.Start();
        viewer.Start();
        return pair;
    }

    public async ValueTask DisposeAsync()
    {
        await Viewer.DisposeAsync();
        await Host.DisposeAsync();
    }
}

internal sealed class RecordingInput : IInputSimulator
{
    /// <summary>
    /// A concurrent queue, because the host session enqueues while the test reads Count and IsEmpty
    /// from its own thread.
    /// </summary>
    public ConcurrentQueue<object> Events { get; } = new();

    /// <summary>
    /// The screen is ignored, so tests see the coordinates exactly as the viewer sent them.
    /// </summary>
    public void SimulateMouse(MouseEventMessage msg, ScreenArea screen) => Events.Enqueue(msg);

    public void SimulateKeyboard(KeyboardEventMessage msg) => Events.Enqueue(msg);
}

internal static class Wait
{
    /// <summary>Polls until the condition holds; fails after fifteen seconds (the machine may be busy).</summary>
    public static async Task Until(Func<bool> condition)
    {
        // TickCount64 does not wrap the way TickCount does. The timeout can overshoot by one 10 ms
        // delay plus one condition check.
        var deadline = Environment.TickCount64 + 15000;
        while (!condition())
        {
            if (Environment.TickCount64 > deadline) throw new TimeoutException("Koşul 15 saniyede sağlanmadı");
            await Task.Delay(10);
        }
    }
}
