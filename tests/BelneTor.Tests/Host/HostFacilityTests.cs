using Xunit;
using BelneTor.Capture;
using BelneTor.Client.Services;
using BelneTor.Client.Services.Studio;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Protocol;

namespace BelneTor.Tests.Host;

[Collection("X display")]
public sealed class HostFacilityTests
{
    [Fact]
    public async Task HostScreenReachesTheViewersFramebuffer()
    {
        using var window = new TestWindow("belnetor-colour", 200, 150, 80, 60, 0x3366CC);
        var (hostSide, viewerSide) = await TestWindow.ConnectedPairAsync();
        await using var broadcaster = new ScreenBroadcaster();
        await using var viewer = new RemoteSession(viewerSide, "s1", "host", ConnectionPermissions.ViewScreen, isHost: false);
        var updated = new TaskCompletionSource();
        viewer.ScreenUpdated += _ => updated.TrySetResult();
        viewer.Start();

        broadcaster.AddClient("viewer", hostSide);
        await updated.Task.WaitAsync(TimeSpan.FromSeconds(20));

        var monitor = Assert.Single(ScreenCaptureFactory.GetMonitors());
        Assert.Equal((monitor.Width, monitor.Height), (viewer.Framebuffer.Width, viewer.Framebuffer.Height));
        var pixels = viewer.Framebuffer.Snapshot();
        int at = (170 * monitor.Width + 230) * 4;
        Assert.Equal(new byte[] { 0xCC, 0x66, 0x33, 0xFF }, pixels[at..(at + 4)]);
        await hostSide.DisposeAsync();
    }

    [Fact]
    public async Task ViewersMouseAndKeysDriveTheXServer()
    {
        var (hostSide, viewerSide) = await TestWindow.ConnectedPairAsync();
        var control = ConnectionPermissions.ViewScreen | ConnectionPermissions.MouseControl | ConnectionPermissions.KeyboardControl;
        await using var host = new RemoteSession(hostSide, "s2", "viewer", control, isHost: true)
        {
            Screen = new ScreenArea(100, 50, 640, 480),
        };
        await using var viewer = new RemoteSession(viewerSide, "s2", "host", control, isHost: false);
        host.Start();
        viewer.Start();

        await viewer.SendMouseEventAsync(new MouseEventMessage { X = 300, Y = 200, Action = MouseAction.Move });
        Assert.True(await TestWindow.WaitForAsync(() => X11Cursor.TryGetState(out int x, out int y, out _) && (x, y) == (400, 250)));

        // Past the area's edge the pointer stops at its last pixel.
        await viewer.SendMouseEventAsync(new MouseEventMessage { X = 5000, Y = -7, Action = MouseAction.Move });
        Assert.True(await TestWindow.WaitForAsync(() => X11Cursor.TryGetState(out int x, out int y, out _) && (x, y) == (739, 50)));

        // VK_CONTROL held on the viewer is held on the X server, and released again.
        await viewer.SendKeyboardEventAsync(new KeyboardEventMessage { VirtualKeyCode = 0x11, IsKeyDown = true });
        Assert.True(await TestWindow.WaitForAsync(() => X11Cursor.TryGetState(out _, out _, out bool ctrl) && ctrl));
        await viewer.SendKeyboardEventAsync(new KeyboardEventMessage { VirtualKeyCode = 0x11, IsKeyDown = false });
        Assert.True(await TestWindow.WaitForAsync(() => X11Cursor.TryGetState(out _, out _, out bool ctrl) && !ctrl));
    }

    [Fact]
    public void WindowListNamesAndPlacesATestWindow()
    {
        string title = "belnetor-" + Guid.NewGuid().ToString("N")[..8];
        using var window = new TestWindow(title, 40, 30, 320, 200, 0x00FF00);

        var found = Assert.Single(WindowEnumerator.GetVisibleWindows(), w => w.Title == title);

        Assert.Equal(window.Handle, found.Handle);
        Assert.Equal(new WindowEnumerator.WindowBounds(40, 30, 320, 200), WindowEnumerator.GetWindowBounds(found.Handle));
    }

    [Fact]
    public void NoAudioDevicesMeansNoMicrophoneRatherThanACrash()
    {
        Assert.Empty(RecordingAudioCapture.GetMicrophoneDevices());
        using var mic = new MicrophoneCapture();
        Assert.False(mic.Start(0));
        using var studio = new StudioAudioCapture();
        var warnings = studio.Start(new StudioAudioInput("sistem"), new StudioAudioInput("mikrofon"), systemAudio: false, microphone: true, micDeviceIndex: 0);
        Assert.False(studio.MicrophoneActive);
        Assert.StartsWith("Mikrofon açılamadı", Assert.Single(warnings));
    }
}
