using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using MessagePack;
using BelneTor.Capture;
using BelneTor.Client;
using BelneTor.Client.Services;
using BelneTor.Core.Security;
using BelneTor.Core.Models;
using BelneTor.Core.Services;
using BelneTor.Core.Protocol;
using BelneTor.Network;
using BelneTor.Tests.Viewer;
using Xunit;
using Main = BelneTor.Client.Views.MainWindow;

namespace BelneTor.Tests.MainWindow;

/// <summary>The main window as the program builds it, started with the switches of a local run.</summary>
public class MainWindowTests
{
    /// <summary>
    /// The window picks its servers and the test mode from the command line, like the program run as
    /// `-- --local-server --test-mode`: only the embedded server on localhost is tried, never the public list.
    /// </summary>
    [ModuleInitializer]
    internal static void LocalRun() =>
        typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)!
            .SetValue(null, Environment.GetCommandLineArgs().Concat(["--local-server", "--test-mode"]).ToArray());

    /// <summary>
    /// The null-forgiving operator turns a missing or renamed control into a NullReferenceException
    /// at first use.
    /// </summary>
    private static T Get<T>(Main window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Raises Click directly on the button, with no pointer press or focus change behind it.
    /// </summary>
    private static void Click(Control button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The log list must be bound to a collection of strings, or this cast throws.
    /// </summary>
    private static IEnumerable<string> Log(Main window) => (IEnumerable<string>)Get<ListBox>(window, "LogList").ItemsSource!;

    private static async Task<Main> OpenAsync()
    {
        var window = new Main();
        window.Show();
        // Waits for the "P2P dinleyici başlatıldı" log line. Tests that read _listener need it
        // started first.
        await Wait.Until(() => Log(window).Any(l => l.Contains("P2P dinleyici başlatıldı")));
        return window;
    }

    private static async Task<T> DialogAsync<T>(Main owner) where T : Window
    {
        T? dialog = null;
        // The assignment inside the lambda keeps the dialog that was found. IsVisible is checked
        // because an owned window can be listed before it is shown.
        await Wait.Until(() => (dialog = owner.OwnedWindows.OfType<T>().FirstOrDefault()) is { IsVisible: true });
        return dialog!;
    }

    /// <summary>
    /// Single throws when no button, or more than one, carries the label.
    /// </summary>
    private static void Press(Window dialog, string label) =>
        Click(dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == label));

    /// <summary>
    /// Private instance fields are read by name, so renaming one in the window breaks these tests
    /// only at run time.
    /// </summary>
    private static object? Field(Main window, string name) =>
        typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window);

    /// <summary>A viewer joins the window's own listener with a key the window approved, as a signaled viewer does.</summary>
    private static async Task<StreamConnection> JoinAsync(Main window, string deviceId)
    {
        var listener = (PeerListener)Field(window, "_listener")!;
        var sessionId = Guid.NewGuid().ToString("N");
        // Issues the key just as the window does on accepting a request. A fresh session ID on
        // each call lets two joins with the same device ID coexist.
        Assert.True(((PendingSessionApprovals)Field(window, "_pendingApprovals")!).TryIssue(sessionId, deviceId, ConnectionPermissions.All, out var key));
        var link = await PeerListener.ConnectAsync("127.0.0.1", listener.Port, listener.CertificateSha256);
        await link.SendAsync(MessageType.SessionJoin, MessagePackSerializer.Serialize(new SessionJoinMessage
        {
            DeviceId = deviceId, SessionId = sessionId, DisplayName = "izleyici", SessionKey = key
        }, MessagePackSerializerOptions.Standard));
        return link;
    }

    [AvaloniaFact]
    public async Task Window_opens_on_Home_with_its_services_and_the_local_server()
    {
        var window = await OpenAsync();
        Assert.True(Get<Control>(window, "HomePage").IsVisible);
        Assert.Equal("Ana Sayfa", Get<TextBlock>(window, "PageTitle").Text);
        // The device ID is shown as three groups of three digits, e.g. "123 456 789".
        Assert.Matches(@"^\d{3} \d{3} \d{3}$", Get<TextBlock>(window, "DeviceIdText").Text);
        Assert.True(Get<Button>(window, "TestModeBtn").IsVisible);
        // Port 5050 is the program's own; another run on this machine may hold it, and then the window stays offline.
        await Wait.Until(() => Log(window).Any(l => l.Contains("Dahili sunucu")));
        // Port 5050 may be taken by another run. "Connected" is expected only when the embedded
        // server reported a start, so an offline window still passes.
        if (Log(window).Any(l => l.Contains("Dahili sunucu başlatıldı")))
            await Wait.Until(() => Get<TextBlock>(window, "HeaderSvcText").Text == "Bağlı");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Navigation_shows_each_page_alone()
    {
        var window = await OpenAsync();
        string[] pages = ["Home", "Remote", "Devices", "Recent", "Files", "Recorder", "Stream", "Settings", "Help"];
        // Walks backwards from Help, so the first click leaves the already visible Home page and
        // every click changes the page.
        foreach (var page in pages.Reverse())
        {
            Click(Get<Button>(window, "Nav" + page));
            foreach (var other in pages)
                Assert.Equal(other == page, Get<Control>(window, other + "Page").IsVisible);
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task Test_mode_opens_the_viewer_window_its_frames_reach_it_and_the_bandwidth_moves()
    {
        // The viewer's bitmap has to match the first monitor's full pixel size.
        var screen = ScreenCaptureFactory.GetMonitors()[0];
        var window = await OpenAsync();
        Click(Get<Button>(window, "TestModeBtn"));
        var viewerField = typeof(Main).GetField("_viewerWindow", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Image? image = null;
        await Wait.Until(() => viewerField.GetValue(window) is Window viewer
            && (image = viewer.GetLogicalDescendants().OfType<Image>().FirstOrDefault(i => i.Source is WriteableBitmap)) != null);
        Assert.Equal(new Avalonia.PixelSize(screen.Width, screen.Height), ((WriteableBitmap)image!.Source!).PixelSize);
        Assert.True(Get<Control>(window, "RemotePage").IsVisible);
        // The link's bytes reach the bandwidth figure while the shared screen changes, and it falls back after.
        using (new BelneTor.Tests.Host.TestWindow("bant", 100, 100, 400, 300, 0x3366CC))
            await Wait.Until(() => Get<TextBlock>(window, "BandwidthText").Text is { } text && text != "0 Kbps");
        await Wait.Until(() => Get<TextBlock>(window, "BandwidthText").Text == "0 Kbps");

        Click(Get<Button>(window, "NavRemote"));
        Click(window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Bağlantıyı Kes"));
        await Wait.Until(() => viewerField.GetValue(window) == null && Get<Button>(window, "TestModeBtn").IsEnabled);
        // The host side of the loopback ends too, and completes the session's history entry.
        await Wait.Until(() => new SessionHistoryService().GetAll().FirstOrDefault(e => e.DeviceId == "TEST00000")?.Result == SessionResult.Completed);

        // Test mode starts again, and a session closed from its viewer window frees the button as well.
        Click(Get<Button>(window, "TestModeBtn"));
        await Wait.Until(() => viewerField.GetValue(window) is Window);
        ((Window)viewerField.GetValue(window)!).Close();
        await Wait.Until(() => viewerField.GetValue(window) == null && Get<Button>(window, "TestModeBtn").IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_viewer_joining_again_with_its_id_keeps_its_new_session_when_the_old_link_ends()
    {
        var window = await OpenAsync();
        var sessions = (ConcurrentDictionary<string, RemoteSession>)Field(window, "_hostSessions");

        var first = await JoinAsync(window, "111222333");
        RemoteSession? old = null, current = null;
        // Keeps the first session so the second join can be shown to replace it.
        await Wait.Until(() => sessions.TryGetValue("111222333", out old));
        var second = await JoinAsync(window, "111222333");
        await Wait.Until(() => sessions.TryGetValue("111222333", out current) && current != old);
        // Once the old session has closed, the peer's entry is still its new session.
        await first.DisposeAsync();
        // _closedRaised reaches 1 once the old session has closed. Only then does checking that
        // the entry survived prove anything.
        await Wait.Until(() => (int)typeof(RemoteSession).GetField("_closedRaised", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(old)! == 1);
        Assert.True(sessions.TryGetValue("111222333", out var kept) && ReferenceEquals(kept, current));
        await second.DisposeAsync();
        await Wait.Until(() => sessions.IsEmpty);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Sessions_the_host_ends_from_its_panel_complete_their_history_entries()
    {
        var history = new SessionHistoryService();
        // Completed() counts every completed entry for this ID, so the expected values add up: 1
        // after the first round, 2 after the second.
        history.AddEntry("444555666", SessionDirection.Incoming);
        history.AddEntry("444555666", SessionDirection.Incoming);
        var window = await OpenAsync();
        int Completed() => new SessionHistoryService().GetAll().Count(e => e.DeviceId == "444555666" && e.Result == SessionResult.Completed);
        async Task EndFromPanelAsync(Func<Button, bool> button, int completed)
        {
            // Each round disposes its own link on leaving, before the next viewer joins.
            await using var link = await JoinAsync(window, "444555666");
            Window? panel = null;
            // A panel button tagged with the device ID shows that this viewer's row exists.
            await Wait.Until(() => (panel = Field(window, "_sessionControlWindow") as Window)?.GetLogicalDescendants()
                .OfType<Button>().Any(b => b.Tag as string == "444555666") == true);
            Click(panel!.GetLogicalDescendants().OfType<Button>().First(button));
            // The next viewer joins once the ended session's broadcaster is gone.
            await Wait.Until(() => Completed() == completed && Field(window, "_broadcaster") == null);
        }

        // One viewer ended with its "X" in the session panel, the next with "Tüm Bağlantıları Kes".
        await EndFromPanelAsync(b => b.Content as string == "X", 1);
        await EndFromPanelAsync(b => b.Content as string == "Tüm Bağlantıları Kes", 2);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Saved_devices_are_added_and_removed_and_the_device_renamed()
    {
        var window = await OpenAsync();
        Click(Get<Button>(window, "NavDevices"));
        Click(window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Cihaz Ekle"));
        var add = await DialogAsync<BelneTor.Client.Views.AddDeviceDialog>(window);
        // Typed with spaces and looked up without them: "987 654 321" is stored as "987654321".
        add.FindControl<TextBox>("DeviceIdInput")!.Text = "987 654 321";
        add.FindControl<TextBox>("AliasInput")!.Text = "Ofis";
        Press(add, "Ekle");
        var rows = Get<StackPanel>(window, "DeviceListPanel");
        await Wait.Until(() => rows.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "Ofis"));
        Assert.Equal("Ofis", new DeviceManagerService().FindDevice("987654321")?.Alias);

        // Asserted right after the click with no wait, so removal must finish within the click.
        Click(rows.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Sil"));
        Assert.Null(new DeviceManagerService().FindDevice("987654321"));
        Assert.DoesNotContain(rows.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Ofis");

        Click(Get<Button>(window, "NavSettings"));
        Click(window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Yeniden Adlandır"));
        var rename = await DialogAsync<BelneTor.Client.Views.InputDialog>(window);
        // Surrounding spaces are trimmed: "  Salon  " is saved as "Salon".
        rename.FindControl<TextBox>("ValueInput")!.Text = "  Salon  ";
        Press(rename, "Tamam");
        await Wait.Until(() => Get<TextBlock>(window, "DeviceNameText").Text == "Salon");
        Assert.Equal("Salon", AppSettings.Load().DeviceName);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Settings_are_saved_and_read_back_with_the_password_as_a_hash()
    {
        var window = await OpenAsync();
        Click(Get<Button>(window, "NavSettings"));
        Get<ToggleSwitch>(window, "UnattendedToggle").IsChecked = true;
        // A password this short is refused. The hint appears and unattended access stays off in
        // the saved settings.
        Get<TextBox>(window, "UnattendedPasswordInput").Text = "kısa";
        Click(window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Ayarları Kaydet"));
        Assert.True(Get<TextBlock>(window, "PasswordHint").IsVisible);
        Assert.False(AppSettings.Load().UnattendedAccessEnabled);

        Get<TextBox>(window, "UnattendedPasswordInput").Text = "gizli-sifre";
        // Index 2 in the timeout list is saved as 60 minutes.
        Get<ComboBox>(window, "TimeoutCombo").SelectedIndex = 2;
        Click(window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Ayarları Kaydet"));
        await Wait.Until(() => Log(window).Any(l => l.Contains("Ayarlar kaydedildi")));
        var saved = AppSettings.Load();
        Assert.True(saved.UnattendedAccessEnabled);
        Assert.Equal(60, saved.SessionTimeoutMinutes);
        Assert.DoesNotContain("gizli-sifre", saved.UnattendedPasswordHash);
        Assert.True(await PasswordHasher.VerifyAsync("gizli-sifre", saved.UnattendedPasswordHash!));
        Assert.Equal("Ayarlandı", Get<TextBlock>(window, "UnattendedPwdText").Text);
        window.Close();

        // A new window reads the saved state back.
        var again = new Main();
        Assert.True(Get<ToggleSwitch>(again, "UnattendedToggle").IsChecked);
        Assert.Equal(2, Get<ComboBox>(again, "TimeoutCombo").SelectedIndex);
        // Switching unattended access off drops the hash.
        again.Show();
        Get<ToggleSwitch>(again, "UnattendedToggle").IsChecked = false;
        Click(again.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Ayarları Kaydet"));
        await Wait.Until(() => AppSettings.Load().UnattendedPasswordHash == null);
        again.Close();
    }

    [AvaloniaFact]
    public async Task Session_history_is_listed_and_cleared()
    {
        new SessionHistoryService().AddEntry("555666777", SessionDirection.Incoming);
        var window = await OpenAsync();
        Click(Get<Button>(window, "NavRecent"));
        var list = Get<StackPanel>(window, "RecentListPanel");
        Assert.Contains(list.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "555 666 777");
        Click(window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Geçmişi Temizle"));
        Assert.Contains(list.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "Henüz oturum kaydı yok");
        Assert.Empty(new SessionHistoryService().GetAll());
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_second_start_brings_the_first_window_to_the_front()
    {
        // Takes the guard under the program's own name and hands it to Program.Instance, so this
        // process acts as the first copy.
        using var first = SingleInstance.TryAcquire("BelneTor.SingleInstance");
        Assert.NotNull(first);
        typeof(Program).GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, first);
        var window = await OpenAsync();
        window.WindowState = WindowState.Minimized;

        // The second copy finds the guard taken, signals the first and returns without a window of its own.
        await Task.Run(() => Program.Main([]));
        await Wait.Until(() => window.WindowState == WindowState.Normal);
        Assert.Contains(Log(window), l => l.Contains("öne getirildi"));
        window.Close();
        // Clears Instance so that later tests do not see the guard, which is released when the
        // test ends.
        typeof(Program).GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }
}
