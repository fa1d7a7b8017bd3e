using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelneTor.Client.Services;
using BelneTor.Client.Views;
using BelneTor.Core.Protocol;
using BelneTor.Network;
using K4os.Compression.LZ4;
using MessagePack;
using Xunit;

namespace BelneTor.Tests.Viewer;

public class ViewerWindowTests
{
    /// <summary>
    /// Exactly two 64x64 tiles side by side.
    /// </summary>
    internal const int FrameWidth = 128, FrameHeight = 64;

    /// <summary>Opens the viewer window on the pair's viewer session, as the viewer path does, and waits for the host's first frame.</summary>
    internal static async Task<RemoteViewerWindow> OpenWithFrameAsync(SessionPair pair)
    {
        var window = new RemoteViewerWindow(pair.Viewer, "987654321");
        var frames = 0;
        // Subscribed before the frame is sent so it cannot be missed. The counter moves only after
        // the window has taken the framebuffer on the UI thread.
        pair.Viewer.ScreenUpdated += fb => Dispatcher.UIThread.Post(() =>
        {
            window.UpdateFramebuffer(fb);
            frames++;
        });
        window.Show();
        // Left tile red, right tile blue (BGRA).
        var update = new ScreenUpdateMessage
        {
            Width = FrameWidth, Height = FrameHeight, EndOfUpdate = true,
            Tiles = [Tile(0, 0x00, 0x00, 0xFF), Tile(64, 0xFF, 0x00, 0x00)],
        };
        // Sent straight over the host's connection, so no screen capture is involved.
        await pair.Host.Connection.SendAsync(MessageType.ScreenUpdate,
            MessagePackSerializer.Serialize(update, MessagePackSerializerOptions.Standard));
        await Wait.Until(() => frames > 0);
        return window;
    }

    private static ScreenTileData Tile(int x, byte b, byte g, byte r)
    {
        // One 64x64 tile at 4 bytes per pixel is 16384 bytes, with alpha always 255.
        var pixels = new byte[64 * 64 * 4];
        for (var i = 0; i < pixels.Length; i += 4) (pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (b, g, r, 255);
        // Sized for the worst case. Only the first n encoded bytes go into the tile.
        var packed = new byte[LZ4Codec.MaximumOutputSize(pixels.Length)];
        var n = LZ4Codec.Encode(pixels, 0, pixels.Length, packed, 0, packed.Length);
        return new ScreenTileData { X = x, Y = 0, Width = 64, Height = 64, Data = packed[..n] };
    }

    /// <summary>Where framebuffer pixel (x, y) is drawn in the window.</summary>
    private static Point OnScreen(Window window, int x, int y)
    {
        // The frame may have arrived after the last layout pass.
        window.UpdateLayout();
        var image = window.GetVisualDescendants().OfType<Image>().Single(i => i.Source is WriteableBitmap);
        var size = image.Bounds.Size;
        // Uniform scale with letterbox bars. For example, an 800x600 image gives min(6.25, 9.375)
        // = 6.25, so the picture is 800x400 with 100 px bars above and below, and pixel (10,20)
        // lands at (65.625, 228.125).
        var scale = Math.Min(size.Width / FrameWidth, size.Height / FrameHeight);
        // The +0.5 aims at the pixel's centre, so rounding in the mapping does not slip onto a
        // neighbour.
        var local = new Point((size.Width - FrameWidth * scale) / 2 + (x + 0.5) * scale,
            (size.Height - FrameHeight * scale) / 2 + (y + 0.5) * scale);
        return image.TranslatePoint(local, window)!.Value;
    }

    [AvaloniaFact]
    public async Task Host_screen_update_shows_the_host_pixels()
    {
        await using var pair = await SessionPair.StartAsync();
        var window = await OpenWithFrameAsync(pair);

        using var shot = window.CaptureRenderedFrame()!;
        using var lck = shot.Lock();
        Color At(Point p)
        {
            // Truncating to whole pixels. The offset assumes 4 bytes per pixel in the capture.
            var offset = (int)p.Y * lck.RowBytes + (int)p.X * 4;
            var px = new byte[4];
            System.Runtime.InteropServices.Marshal.Copy(lck.Address + offset, px, 0, 4);
            // The capture may come back as RGBA or BGRA.
            return lck.Format == Avalonia.Platform.PixelFormat.Rgba8888
                ? Color.FromRgb(px[0], px[1], px[2])
                : Color.FromRgb(px[2], px[1], px[0]);
        }
        // These are the centres of the left and right tiles.
        Assert.Equal(Colors.Red, At(OnScreen(window, 32, 32)));
        Assert.Equal(Colors.Blue, At(OnScreen(window, 96, 32)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Pointer_and_keys_reach_the_host_in_order_at_framebuffer_coordinates()
    {
        await using var pair = await SessionPair.StartAsync(FrameWidth, FrameHeight);
        var window = await OpenWithFrameAsync(pair);

        window.MouseDown(OnScreen(window, 10, 20), MouseButton.Left);
        window.MouseMove(OnScreen(window, 100, 50));
        window.MouseUp(OnScreen(window, 100, 50), MouseButton.Left);
        window.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        window.KeyRelease(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        // Five events: down, move, up, key down, key up.
        await Wait.Until(() => pair.Input.Events.Count >= 5);

        var got = pair.Input.Events.Select(e => e switch
        {
            MouseEventMessage m => $"{m.Action} {m.X},{m.Y}",
            KeyboardEventMessage k => $"{k.VirtualKeyCode:X2} {(k.IsKeyDown ? "down" : "up")}",
            _ => "?",
        });
        Assert.Equal(["LeftDown 10,20", "Move 100,50", "LeftUp 100,50", "41 down", "41 up"], got);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Nothing_is_sent_while_someone_else_presents()
    {
        await using var pair = await SessionPair.StartAsync(FrameWidth, FrameHeight);
        var window = await OpenWithFrameAsync(pair);

        // While someone else presents, this viewer's pointer and keys must not reach the host.
        window.SetPresenter("Ayşe", isMine: false);
        window.MouseDown(OnScreen(window, 10, 10), MouseButton.Left);
        window.MouseUp(OnScreen(window, 10, 10), MouseButton.Left);
        window.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        window.SetPresenter(null, isMine: false);
        window.KeyPress(Key.B, RawInputModifiers.None, PhysicalKey.B, "b");
        await Wait.Until(() => !pair.Input.Events.IsEmpty);

        // Input goes out in order, so the first thing the host sees is the key pressed after the presentation.
        Assert.Equal((ushort)0x42, Assert.IsType<KeyboardEventMessage>(Assert.Single(pair.Input.Events)).VirtualKeyCode);
        window.Close();
    }

    [Fact]
    public void Pointer_in_the_letterbox_bars_clamps_to_the_picture_edge()
    {
        // The black bars above and left of the picture clamp to its edge.
        Assert.Equal((0, 0), RemoteViewerWindow.MapToFramebuffer(new Point(0, 10), new Size(800, 600), 1920, 1080));
        // The far corner maps to the last pixel, 1919,1079, never to 1920,1080.
        Assert.Equal((1919, 1079), RemoteViewerWindow.MapToFramebuffer(new Point(800, 600), new Size(800, 600), 1920, 1080));
    }

    [Fact]
    public async Task Disconnecting_from_a_host_that_does_not_answer_still_closes_the_link()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        // The host side never reads, so a large frame fills the link and the Disconnect waits behind it.
        using var host = await listener.AcceptTcpClientAsync();
        listener.Stop();
        var session = new RemoteSession(new StreamConnection(client.GetStream(), false), "s1", "remote-host",
            ConnectionPermissions.All, isHost: false);
        session.Start();
        // Not awaited: with the host never reading, this send cannot finish.
        _ = session.Connection.SendAsync(MessageType.ChatMessage, new byte[PacketSerializer.AbsoluteMaxPayloadBytes]);

        // MainWindow's disconnect gives up on the Disconnect after five seconds and still releases the link.
        await (Task)typeof(BelneTor.Client.Views.MainWindow).GetMethod("EndSessionQuietlyAsync", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [session])!;
        // The link must be closed even though the Disconnect never got through.
        Assert.False(session.Connection.IsConnected);
    }

    [AvaloniaFact]
    public async Task Chat_goes_both_ways_through_the_viewer_window()
    {
        // ChatWindow's XAML reads these from the application's palette.
        foreach (var key in new[] { "BgDarkBrush", "BgMediumBrush", "BorderBrushRes", "TextMutedBrush", "TextPrimaryBrush" })
            Application.Current!.Resources[key] = Brushes.Gray;
        await using var pair = await SessionPair.StartAsync();
        var window = new RemoteViewerWindow(pair.Viewer, "987654321");
        window.Show();
        var atHost = new List<string>();
        pair.Host.ChatReceived += m => atHost.Add(m.Text);

        await pair.Host.SendChatAsync("merhaba", "123456789");
        ChatWindow? chat = null;
        // The chat window appears only once a message arrives, so the field is read again on every
        // poll.
        await Wait.Until(() => (chat = (ChatWindow?)typeof(RemoteViewerWindow)
            .GetField("_chatWindow", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)) is not null);
        // The host's message shows up in the viewer's chat.
        Assert.Contains(chat!.GetLogicalDescendants().OfType<SelectableTextBlock>(), t => t.Inlines?.Text == "merhaba");

        chat.FindControl<TextBox>("MessageInput")!.Text = "selam";
        // The button is found by its caption, so changing the caption text breaks this lookup.
        chat.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Gönder")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Wait.Until(() => atHost.Count > 0);
        Assert.Equal("selam", atHost.Single());
        window.Close();
    }
}
