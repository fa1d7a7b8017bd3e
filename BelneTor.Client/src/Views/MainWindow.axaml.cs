/*
 * Builds and runs the main window: the constructor creates every service, subscribes to their
 * events, loads the XAML and then fills the controls from the saved settings. Navigation keeps
 * exactly one page panel visible, stored in _currentPage, and reloads that page's data whenever
 * the page is entered. Theme handling turns the saved "light", "dark" or "system" setting into a
 * concrete light or dark choice. It then recolours the shared application brushes in place and
 * swaps the logo variants. The header service pill is coloured from whichever of those shared
 * brush instances the service dot currently holds.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Shapes;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelneTor.Client.Services;
using BelneTor.Client.Services.Nat;
using CameraDevice = BelneTor.Client.Services.CameraDevice;
using BelneTor.Core;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;
using BelneTor.Core.Security;
using BelneTor.Core.Services;
using BelneTor.Network;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.IO;

namespace BelneTor.Client.Views;

/// <summary>
/// BelneTor - Ana pencere.
/// Banner/icon, sol navigasyonlu sayfa mimarisi.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Every service exists before the XAML loads, so no handler it raises can meet a null field.
        _settings = AppSettings.Load();
        // The identifier shown in DeviceIdText comes from here and is either read back or created
        // on first run.
        _localDeviceId = DeviceId.LoadOrCreate();
        _logItems = new ObservableCollection<string>();
        _hostSessions = new ConcurrentDictionary<string, RemoteSession>();
        _remoteCursors = new RemoteCursorPresenter();
        // Host permissions start out as FullPermissions until something else narrows them.
        _hostPermissions = FullPermissions;
        _fileTransfer = new FileTransferService();
        _transferWindows = new ConcurrentDictionary<string, FileTransferWindow>();
        _clipboardService = new ClipboardService();
        _sessionHistory = new SessionHistoryService();
        _rateLimiter = new ConnectionRateLimiter();
        _auditLogger = new AuditLogger();
        _pendingApprovals = new PendingSessionApprovals();
        _listener = new PeerListener();
        // The admission gate is built over the listener and the pending-approval store, and its
        // Rejected event is subscribed at once so that no rejection goes unhandled.
        _peerGate = new PeerAdmissionGate(_listener, _pendingApprovals);
        _peerGate.Rejected += OnPeerRejected;
        _deviceSecrets = new DeviceSecretStore();
        _peerConnector = new PeerConnector();
        _hostRelayWaits = new ConcurrentDictionary<string, CancellationTokenSource>();
        _upnp = new UpnpPortMapper();
        _signaling = new SignalingClient();
        _embeddedServer = new EmbeddedServer();
        _deviceManager = new DeviceManagerService();
        _featureGate = new FeatureGate();
        // Under --local-server the licence service is asked on the local server too, which has none,
        // so the free plan applies; the public service is never called.
        _licenseClient = new LicenseClient(OfficialServers.UseLocalServer
            ? new LicenseClientOptions { ApiBase = new Uri(OfficialServers.LocalDevelopment + "/api/") }
            : new LicenseClientOptions());
        // LicenseChanged is hooked as soon as the client exists, so a licence update that arrives
        // later still reaches OnLicenseChanged.
        _licenseClient.LicenseChanged += OnLicenseChanged;
        _connectionStats = new ConnectionStatsService();
        _cursorCompositor = new CursorCompositor();
        _audioPlayerLock = new object();
        _audioEnabled = true;
        _hostCameraDecoders = new ConcurrentDictionary<string, CameraFrameDecoder>();
        _cameraPeerWindows = new Dictionary<string, CameraPeerWindow>();
        _cameraPeerWindowsClosedByUser = new HashSet<string>();
        _remoteMicsOn = new ConcurrentDictionary<RemoteSession, string>();
        _micPlayers = new ConcurrentDictionary<RemoteSession, AudioPlayer>();
        _relayPlayers = new ConcurrentDictionary<string, AudioPlayer>();
        _speakers = new SpeakerRegistry();
        // The local speaker entry is labelled with the device name from settings, which is read
        // once here.
        _selfSpeaker = new Speaker(null, _settings.DeviceName);
        _handover = new PresenterHandover();
        _mutedForAll = new ConcurrentDictionary<string, byte>();
        _rosterIds = new HashSet<string>();
        _monitors = [];
        _cameraDevices = [];
        _micDevices = [];
        _windowList = [];
        // A missing overlay logo path is stored as an empty string, so later code never has to
        // handle null.
        _overlayLogoPath = _settings.OverlayLogoPath ?? "";

        // Named controls are only usable after InitializeComponent, so every control access in
        // this constructor comes after it.
        InitializeComponent();
        LogList.ItemsSource = _logItems;

        // The identifier is shown through FormatDeviceId rather than raw; 98 logs the process
        // path, or "?" when the runtime cannot report one.
        DeviceIdText.Text = FormatDeviceId(_localDeviceId);
        // The chained assignment writes the same "v" + version string into both the sidebar and
        // the About page.
        SidebarVersionText.Text = AboutVersionText.Text = "v" + AppInfo.Version;

        AddLog($"BelneTor v{AppInfo.Version} açıldı: {System.Environment.ProcessPath ?? "?"}");
        StartUpdateChecks();

        UpnpToggle.IsChecked = _settings.EnableUpnp;
        // LAN IP'sini göster
        LanIpText.Text = BelneTor.Core.NetworkUtils.GetLocalIpAddress();
        // The test-mode button is shown only when DeveloperTestMode is set.
        TestModeBtn.IsVisible = DeveloperTestMode;

        // Sürekli erişim ayarı kartı başlangıcı
        UnattendedToggle.IsChecked = _settings.UnattendedAccessEnabled;
        // The password panel follows the unattended-access setting, so it is hidden while
        // unattended access is off.
        PasswordPanel.IsVisible = _settings.UnattendedAccessEnabled;
        UpdateUnattendedStatus();

        // Connect button is enabled once at least 9 characters are entered.
        RemoteIdInput.TextChanged += (_, _) => ConnectButton.IsEnabled = (RemoteIdInput.Text ?? "").Trim().Length >= DeviceId.Length;

        // Connect button activates on Enter key
        RemoteIdInput.KeyDown += (_, e) => { if (e.Key == Key.Enter && ConnectButton.IsEnabled) ConnectButton_Click(this, new Avalonia.Interactivity.RoutedEventArgs()); };

        // File transfer progress and completion events are hooked once here for the window's whole
        // lifetime.
        _fileTransfer.TransferProgress += OnFileTransferProgress;
        _fileTransfer.TransferCompleted += OnFileTransferCompleted;

        // Local clipboard text and image changes are routed to separate handlers.
        _clipboardService.ClipboardChanged += OnLocalClipboardChanged;
        _clipboardService.ImageChanged += OnLocalClipboardImage;


        // Ayarlar - Gelişmiş sayfasındaki cihaz adı alanını doldur
        DeviceNameText.Text = _settings.DeviceName;

        InitSpeakerIndicatorCombo();

        // Timeout combo'yu doldur
        TimeoutCombo.SelectedIndex = _settings.SessionTimeoutMinutes switch
        {
            15 => 0,
            30 => 1,
            60 => 2,
            _ => 3
        };

        // Servis göstergesinin rengi değiştiğinde üst çerçevedeki rozeti eşitle.
        HeaderSvcDot.PropertyChanged += (_, e) =>
        {
            // Only changes to Fill restyle the pill; other property changes on the dot are
            // ignored.
            if (e.Property == Avalonia.Controls.Shapes.Shape.FillProperty)
            {
                // For example, setting the dot's Fill to the SuccessBrush instance gives the pill
                // a SuccessSoftBrush background and SuccessBrush text.
                SyncHeaderServicePill();
            }
        };

        // Sistem renkleri değiştiğinde, "system" teması seçiliyse temayı yeniden uygula.
        if (Avalonia.Application.Current?.PlatformSettings is { } platform)
        {
            // The handler is posted to the UI thread so the brush and control updates run there.
            // It re-applies the theme only while the saved choice is "system", so a fixed light or
            // dark choice ignores operating-system changes.
            platform.ColorValuesChanged += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                if (_settings.Theme == "system")
                {
                    // The OS colours are resolved again here, so switching the OS to light turns
                    // the app light without any change to the saved setting.
                    ApplyThemeVisuals(ResolveTheme("system"));
                }
            });
        }

        // Temayı uygula
        ApplyThemeVisuals(ResolveTheme(_settings.Theme));
        // The cards are styled after the palette is applied, so the accent and neutral brushes
        // they pick up already carry the new colours.
        UpdateThemeCards();
        // The Fill handler only reacts to changes, so the pill is synced once here to match the
        // dot's starting value.
        SyncHeaderServicePill();

        // Son Oturumlar sayfasını yükle
        RefreshRecentPage();

        // Ana sayfa metriklerini doldur
        RefreshHomePage();

        // Cihazlar sayfası
        RefreshDevicesPage();
        // The saved-devices combo is filled at startup alongside the devices page.
        RefreshSavedDevicesCombo();

        InitBuildStatus();

        // Each edit of the search text rebuilds the devices page list.
        DeviceSearchInput.TextChanged += (_, _) => RefreshDevicesPage();

        InitStudio();

        // İkinci başlatma olayı BU örneğe düşecek şekilde dinleyiciyi
        // pencere kurulduğu anda bağlarız.
        Program.Instance?.ListenForActivation(() =>
            Avalonia.Threading.Dispatcher.UIThread.Post(BringToFrontFromSecondStart));
        // Opened and Closing are attached last, after every control has been initialised.
        Opened += MainWindow_Opened;
        Closing += MainWindow_Closing;
    }

    private void BringToFrontFromSecondStart()
    {
        // A second launch arriving during shutdown is ignored, so a closing window is not shown
        // again.
        if (_shuttingDown) return;

        // Gizliyken (tray'de) de doğrudan kaldırıp öne getiririz.
        if (!IsVisible) Show();
        // A minimized window is restored first, because Activate alone would leave it minimized.
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
        // Arka plandan açıldığında pencerenin önüne gelmesini garantile.
        Topmost = true;
        // Setting Topmost true and then false lifts the window above the others once and then
        // leaves it as an ordinary window that can be covered again.
        Topmost = false;

        AddLog("BelneTor yeniden başlatıldı; açık olan pencere öne getirildi");
    }

    // ==================== SAYFA NAVİGASYONU ====================

    /// <summary>Sol menü sayfa geçişi — tüm sayfaları gizle/göster.</summary>
    private void NavigateTo(PageType page)
    {
        // _currentPage is set first because UpdateNavButtons reads it to decide which button gets
        // the active class.
        _currentPage = page;
        // Each panel compares itself to the requested page, so exactly one panel is visible for a
        // known PageType. An unlisted value hides them all while the title falls back to "Ana
        // Sayfa".
        HomePage.IsVisible = page == PageType.Home;
        RemotePage.IsVisible = page == PageType.Remote;
        DevicesPage.IsVisible = page == PageType.Devices;
        RecentPage.IsVisible = page == PageType.Recent;
        FilesPage.IsVisible = page == PageType.Files;
        RecorderPage.IsVisible = page == PageType.Recorder;
        StreamPage.IsVisible = page == PageType.Stream;
        SettingsPage.IsVisible = page == PageType.Settings;
        HelpPage.IsVisible = page == PageType.Help;

        // Yayın sayfası gizlenirken bilgilendirilir; görünür olduğunda
        // aşağıda yeniden gösterilir.
        if (page != PageType.Stream)
        {
            // OnHidden is called on every navigation to a page other than Stream, even if the
            // stream page was not visible before.
            StreamPage.OnHidden();
        }

        PageTitle.Text = page switch
        {
            PageType.Home => "Ana Sayfa",
            PageType.Remote => "Uzak Bağlantı",
            PageType.Devices => "Cihazlar",
            PageType.Recent => "Son Oturumlar",
            PageType.Files => "Dosya Transferi",
            PageType.Recorder => "Ekran Kaydı",
            PageType.Stream => "Canlı Yayın",
            PageType.Settings => "Ayarlar",
            PageType.Help => "Yardım",
            _ => "Ana Sayfa"
        };

        // Every navigation refreshes the nav button classes and the remote page state, whichever
        // page was chosen.
        UpdateNavButtons();
        UpdateRemotePage();

        if (page == PageType.Recent)
        {
            RefreshRecentPage();
        }
        if (page == PageType.Devices)
        {
            RefreshDevicesPage();
        }
        if (page == PageType.Home)
        {
            RefreshHomePage();
        }

        // Entering the recorder page refreshes it. Leaving it stops the live preview unless a
        // recording is in progress, so recording keeps its preview across pages.
        if (page == PageType.Recorder)
        {
            RefreshRecorderPage();
        }
        else if (!_isRecording)
        {
            StopLivePreview();
        }

        // The Settings page reloads only the data of the tab last stored in _settingsTab: security
        // events, output settings or the stream panel.
        if (page == PageType.Settings && _settingsTab == "security")
        {
            RefreshSecurityEvents();
        }
        if (page == PageType.Settings && _settingsTab == "output")
        {
            RefreshOutputSettings();
        }
        if (page == PageType.Settings && _settingsTab == "stream")
        {
            SettingsStreamPanel.Load();
        }
        if (page == PageType.Stream)
        {
            // OnShown runs last, after the Stream panel has been made visible and the shared
            // refreshes are done.
            StreamPage.OnShown();
        }
    }

    /// <summary>Navigasyon butonlarının aktif stilini güncelle.</summary>
    private void UpdateNavButtons()
    {
        SetNavClass(NavHome, PageType.Home);
        SetNavClass(NavRemote, PageType.Remote);
        SetNavClass(NavDevices, PageType.Devices);
        SetNavClass(NavRecent, PageType.Recent);
        SetNavClass(NavFiles, PageType.Files);
        SetNavClass(NavRecorder, PageType.Recorder);
        SetNavClass(NavStream, PageType.Stream);
        SetNavClass(NavSettings, PageType.Settings);
        SetNavClass(NavHelp, PageType.Help);
    }

    private void SetNavClass(Avalonia.Controls.Button btn, PageType page)
    {
        btn.Classes.Clear();
        // Clearing first leaves the button with exactly one of "nav-active" or "nav-item", never
        // both.
        btn.Classes.Add(_currentPage == page ? "nav-active" : "nav-item");
    }

    // Navigasyon butonları click handler'ları
    private void NavHome_Click(object sender, RoutedEventArgs e) => NavigateTo(PageType.Home);
    private void NavRemote_Click(object sender, RoutedEventArgs e) => NavigateTo(PageType.Remote);
    private void NavDevices_Click(object sender, RoutedEventArgs e) => NavigateTo(PageType.Devices);
    private void NavRecent_Click(object sender, RoutedEventArgs e) => NavigateTo(PageType.Recent);
    private void NavFiles_Click(object sender, RoutedEventArgs e) => NavigateTo(PageType.Files);
    private void NavRecorder_Click(object sender, RoutedEventArgs e) { NavigateTo(PageType.Recorder); RefreshRecorderPage(); }
    private void NavStream_Click(object sender, RoutedEventArgs e) => NavigateTo(PageType.Stream);
    private void NavSettings_Click(object sender, RoutedEventArgs e) => NavigateTo(PageType.Settings);
    private void NavHelp_Click(object sender, RoutedEventArgs e) => NavigateTo(PageType.Help);

    /// <summary>Üst çerçevedeki "Oturumda" rozetinden uzak bağlantı sayfasına geç.</summary>
    private void HeaderSessionBadge_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        NavigateTo(PageType.Remote);
    }

    /// <summary>Güvenlik sekmesindeki "Bildirimleri Kontrol Et" bağlantısından Ayarlar'a geçiş.</summary>
    private void GoSecuritySettings_Click(object sender, RoutedEventArgs e)
    {
        // The Settings page is shown first and the security tab is selected afterwards.
        NavigateTo(PageType.Settings);
        SwitchSettingsTab("security");
    }

    /// <summary>
    /// Ayarlar'daki tema değiştir kartları.
    /// </summary>
    private void ThemeDark_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        => ApplyTheme("dark");

    private void ThemeLight_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        => ApplyTheme("light");

    private void ThemeSystem_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        => ApplyTheme("system");

    private void ThemeSeg_Click(object? sender, RoutedEventArgs e)
    {
        // The theme name comes from the button's Tag, and a button without a string Tag does
        // nothing.
        if (sender is Button { Tag: string theme })
        {
            ApplyTheme(theme);
        }
    }

    private void ApplyTheme(string theme)
    {
        // Any unknown theme name is replaced by "dark" before saving; for example, a Tag of "blue"
        // is stored as "dark".
        if (theme is not ("light" or "dark" or "system"))
        {
            theme = "dark";
        }
        // The choice is saved straight away, so it survives a restart without any separate save
        // step.
        _settings.Theme = theme;
        _settings.Save();

        // The resolved value is used for the visuals, while the saved setting keeps "system" so
        // that later OS changes are still followed.
        ApplyThemeVisuals(ResolveTheme(theme));
        UpdateThemeCards();

        var display = theme == "light" ? "Açık"
            : theme == "system" ? "Sistem varsayılanı"
            : "Koyu";
        AddLog($"Tema değiştirildi: {display}");
    }

    private static string ResolveTheme(string theme)
    {
        // "system" becomes "light" only when the platform reports a Light variant. Without an
        // application or platform settings the comparison fails and "dark" is used, and any other
        // input also gives "dark".
        return theme switch
        {
            "system" => Avalonia.Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Light
                ? "light"
                : "dark",
            "light" => "light",
            _ => "dark"
        };
    }

    private void ApplyThemeVisuals(string resolvedTheme)
    {
        ApplyPalette(resolvedTheme);

        // Each logo comes in an on-dark and an on-light variant, and only the one matching the
        // resolved theme is visible.
        var isLight = resolvedTheme == "light";
        TitleLogoOnDark.IsVisible = !isLight;
        TitleLogoOnLight.IsVisible = isLight;
        SidebarLogoOnDark.IsVisible = !isLight;
        SidebarLogoOnLight.IsVisible = isLight;
        AboutLogoOnDark.IsVisible = !isLight;
        AboutLogoOnLight.IsVisible = isLight;

        // An open viewer window is told the new theme too; when none exists, nothing else happens.
        _viewerWindow?.ApplyTheme(isLight);
    }

    /// <summary>
    /// Tema renkleri uygulama kaynak sözlüğündeki SolidColorBrush'lardır;
    /// fırçaların rengi yerinde değiştirilir, böylece onlara bağlı
    /// Background vb. özellikler güncellenir.
    /// </summary>
    private static void ApplyPalette(string resolvedTheme)
    {
        // This assumes a running Application, since its resource dictionary is dereferenced
        // without a null check.
        var res = Avalonia.Application.Current!.Resources;

        // Only the exact value "light" selects the light palette; anything else gets the dark
        // colours.
        if (resolvedTheme == "light")
        {
            SetColor(res, "SuccessSoftBrush", "#FFE7F6EC");
            SetColor(res, "WarningSoftBrush", "#FFFDF2E3");
            SetColor(res, "DangerSoftBrush", "#FFFDECEC");
            SetColor(res, "BgDarkBrush", "#FFF5F7FB");
            SetColor(res, "BgMediumBrush", "#FFF5F7FB");
            SetColor(res, "BgSidebarBrush", "#FFFFFFFF");
            SetColor(res, "BgLightBrush", "#FFEEF2F8");
            SetColor(res, "BgCardBrush", "#FFFFFFFF");
            SetColor(res, "AccentBrush", "#FF2563EB");
            SetColor(res, "AccentDarkBrush", "#FF1D4ED8");
            SetColor(res, "AccentGlowBrush", "#382563EB");
            SetColor(res, "AccentSoftBrush", "#FFEAF1FE");
            SetColor(res, "TextPrimaryBrush", "#FF172033");
            SetColor(res, "TextSecondaryBrush", "#FF667085");
            SetColor(res, "TextMutedBrush", "#FF98A2B3");
            SetColor(res, "BorderBrushRes", "#FFE3E8F0");
            SetColor(res, "BorderLightBrush", "#FFCBD3E0");
            SetColor(res, "SuccessBrush", "#FF15803D");
            SetColor(res, "WarningBrush", "#FFB45309");
            SetColor(res, "DangerBrush", "#FFDC2626");
            SetColor(res, "InputBgBrush", "#FFFFFFFF");
            SetColor(res, "HoverBgBrush", "#FFEEF2F8");
            SetColor(res, "ElevatedBrush", "#FFF8FAFC");
        }
        else
        {
            SetColor(res, "SuccessSoftBrush", "#1F4ADE80");
            SetColor(res, "WarningSoftBrush", "#1FFBBF24");
            SetColor(res, "DangerSoftBrush", "#1FF87171");
            SetColor(res, "BgDarkBrush", "#FF0B1020");
            SetColor(res, "BgMediumBrush", "#FF0B1020");
            SetColor(res, "BgSidebarBrush", "#FF0D1426");
            SetColor(res, "BgLightBrush", "#FF17223A");
            SetColor(res, "BgCardBrush", "#FF121B2E");
            SetColor(res, "AccentBrush", "#FF3B82F6");
            SetColor(res, "AccentDarkBrush", "#FF2F74E6");
            SetColor(res, "AccentGlowBrush", "#293B82F6");
            SetColor(res, "AccentSoftBrush", "#293B82F6");
            SetColor(res, "TextPrimaryBrush", "#FFF1F5F9");
            SetColor(res, "TextSecondaryBrush", "#FF9AA9BF");
            SetColor(res, "TextMutedBrush", "#FF64748B");
            SetColor(res, "BorderBrushRes", "#FF26334A");
            SetColor(res, "BorderLightBrush", "#FF34445F");
            SetColor(res, "SuccessBrush", "#FF4ADE80");
            SetColor(res, "WarningBrush", "#FFFBBF24");
            SetColor(res, "DangerBrush", "#FFF87171");
            SetColor(res, "InputBgBrush", "#FF0F172A");
            SetColor(res, "HoverBgBrush", "#FF17223A");
            SetColor(res, "ElevatedBrush", "#FF182338");
        }
    }

    private static void SetColor(Avalonia.Controls.IResourceDictionary res, string key, string color)
    {
        // Keys that are missing, or that do not hold a SolidColorBrush, are skipped silently, so a
        // renamed resource simply keeps its old colour.
        if (res.TryGetValue(key, out var brush) && brush is Avalonia.Media.SolidColorBrush solid)
        {
            // The colour is changed on the existing brush object instead of replacing it, so every
            // property bound to that brush updates without being looked up again.
            solid.Color = Avalonia.Media.Color.Parse(color);
        }
    }

    /// <summary>
    /// Tema seçici: seçili kart accent çerçeveyle, diğerleri nötr çerçeveyle.
    /// </summary>
    private void UpdateThemeCards()
    {
        // Theme values are normalised the same way ApplyTheme does, so an unrecognised saved value
        // highlights the dark card.
        var current = _settings.Theme is "light" or "system" ? _settings.Theme : "dark";

        StyleThemeCard(ThemeDarkCard, ThemeDarkLabel, selected: current == "dark");
        StyleThemeCard(ThemeLightCard, ThemeLightLabel, selected: current == "light");
        StyleThemeCard(ThemeSystemCard, ThemeSystemLabel, selected: current == "system");
        SetSegmentState(ThemeSegLight, current == "light");
        SetSegmentState(ThemeSegDark, current == "dark");
        SetSegmentState(ThemeSegSystem, current == "system");
    }

    /// <summary>
    /// Tema seçenek kartı — seçim accent çerçevesiyle, kalın yazıyla,
    /// seçili değilken nötr renkli bir çerçeveyle gösterilir.
    /// </summary>
    private void StyleThemeCard(Border card, TextBlock label, bool selected)
    {
        // A selected card gets the accent brush with a 2-pixel border; the others get the neutral
        // border brush at 1 pixel.
        card.BorderBrush = FindBrush(selected ? "AccentBrush" : "BorderBrushRes");
        card.BorderThickness = new Avalonia.Thickness(selected ? 2 : 1);
        label.FontWeight = selected ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal;
        label.Foreground = FindBrush(selected ? "TextPrimaryBrush" : "TextSecondaryBrush");
    }

    private static void SetSegmentState(Button button, bool active)
    {
        // As with the nav buttons, each segment ends up with exactly one of "seg-active" or "seg".
        button.Classes.Clear();
        button.Classes.Add(active ? "seg-active" : "seg");
    }

    // ==================== SERVİS ROZETİ ====================

    /// <summary>
    /// Üst çerçevedeki servis rozetini, servis göstergesinin rengine göre
    /// (başarılı, hata, uyarı ya da nötr) renklendirir.
    /// </summary>
    private void SyncHeaderServicePill()
    {
        // A dot with no Fill falls back to the muted brush, which matches none of the cases below
        // and so gives the neutral style.
        var dot = HeaderSvcDot.Fill ?? FindBrush("TextMutedBrush");
        string badge, text;
        // Brushes are compared by object identity, not by colour. The dot must hold the very
        // instance that FindBrush returns, and a separate brush with the same colour falls through
        // to the neutral style.
        if (ReferenceEquals(dot, FindBrush("SuccessBrush")))
        {
            badge = "SuccessSoftBrush";
            text = "SuccessBrush";
        }
        else if (ReferenceEquals(dot, FindBrush("DangerBrush")))
        {
            badge = "DangerSoftBrush";
            text = "DangerBrush";
        }
        else if (ReferenceEquals(dot, FindBrush("WarningBrush")))
        {
            badge = "WarningSoftBrush";
            text = "WarningBrush";
        }
        else
        {
            badge = "ElevatedBrush";
            text = "TextSecondaryBrush";
        }
        // The badge background and text each use a resource key chosen above, so the pill follows
        // later palette changes because those brushes are recoloured in place.
        HeaderSvcBadge.Background = FindBrush(badge);
        HeaderSvcText.Foreground = FindBrush(text);
    }
}
