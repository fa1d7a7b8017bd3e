using BelneTor.Client;
using BelneTor.Client.Services.Studio;
using BelneTor.Core.Models;
using BelneTor.Core.Security;
using Xunit;

namespace BelneTor.Tests.Studio;

public class StudioHotkeyTests
{
    [Theory]
    [InlineData("Ctrl+Shift+F9")]
    [InlineData("Alt+Win+Num5")]
    [InlineData("Ctrl+Alt+0xBA")]
    public void Gesture_text_round_trips(string text)
    {
        Assert.True(HotkeyGesture.TryParse(text, out var gesture));
        Assert.Equal(text, gesture.ToString());
        // Parsed text must print back unchanged, including the hex key form.
        Assert.True(gesture.IsAllowed(out _));
    }

    [Fact]
    public void Gestures_need_ctrl_alt_or_win_and_a_main_key()
    {
        // Shift on its own is refused, and the refusal carries a non-empty reason.
        Assert.False(new HotkeyGesture(HotkeyModifiers.Shift, 0x78).IsAllowed(out var reason));
        Assert.NotEmpty(reason);
        // Ctrl is accepted as a modifier, but this key code is refused as the main key.
        Assert.False(new HotkeyGesture(HotkeyModifiers.Ctrl, 0x10).IsAllowed(out _));
        Assert.False(HotkeyGesture.TryParse("Ctrl+Hyper+A", out _));
        Assert.False(HotkeyGesture.TryParse("Ctrl+", out _));
    }

    [Fact]
    public async Task Controller_starts_with_main_windows_options()
    {
        var dir = Directory.CreateTempSubdirectory("studio-ctl").FullName;
        var settings = new AppSettings();
        settings.StreamHotkeys["stream"] = "Ctrl+Shift+F9";
        var controller = new StudioController(settings, _ => { }, new StudioControllerOptions
        {
            ServerStore = new StreamServerStore(Path.Combine(dir, "servers.dat")),
            VideoCap = () => VideoQualityCap.None,
        });
        Assert.NotEmpty(controller.Document.Scenes);
        // With default settings the output is 1920×1080.
        Assert.Equal((1920, 1080), controller.OutputSize);
        Assert.Equal("", controller.ConfiguredServer("custom"));
        // Where global hotkeys are unavailable, applying them returns this single message.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(["Genel kısayollar bu sistemde kullanılamıyor"], await controller.ApplyHotkeysAsync());
        await controller.DisposeAsync();
        Directory.Delete(dir, true);
    }
}
