using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using BelneTor.Capture;
using BelneTor.Client.Services;
using BelneTor.Core;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;
using BelneTor.Network;

using System.IO;

using System.Threading.Channels;

using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
namespace BelneTor.Client.Views;

/// <summary>
/// Peer connection handling and host/viewer session management.
/// </summary>
public partial class MainWindow
{
    private void PlayRemoteAudio(BelneTor.Core.Protocol.AudioDataMessage msg, bool loopbackTest)
    {
        // Both flags are cleared only in StopRemoteAudio. After one failed device open, every
        // later packet is dropped until that reset, so the device is not retried on each frame.
        if (!_audioEnabled || _audioPlaybackFailed) return;
        // In loopback test mode, don't play back audio broadcast from this same PC unless the broadcaster excludes our own sound
        if (loopbackTest && _audioBroadcaster?.ExcludesOwnAudio != true)
        {
            // Warns only once per session. StopRemoteAudio clears the flag, so the next session
            // warns again.
            if (!_loopbackAudioWarned)
            {
                _loopbackAudioWarned = true;
                Dispatcher.UIThread.Post(() => AddLog("Test modunda ses çalınmıyor: bu Windows sürümü BelneTor'in kendi sesini yakalamadan ayıramıyor (yankı döngüsü olurdu)"));
            }
            return;
        }
        AudioPlayer player;
        // The lock makes sure packets that arrive at the same time create only one player.
        // Playback happens after the lock is released, so decoding does not hold it.
        lock (_audioPlayerLock)
        {
            player = _audioPlayer;
            if (player == null)
            {
                player = new AudioPlayer();
                // The output format comes from the first packet that creates the player. Later
                // packets reuse that player whatever rate and channel count they carry.
                if (!player.Start(msg.SampleRate, msg.Channels))
                {
                    player.Dispose();
                    // Device unavailable or format unsupported — stop retrying every packet
                    _audioPlaybackFailed = true;
                    Dispatcher.UIThread.Post(() => AddLog($"Uzak ses çalınamadı: ses çıkışı açılamadı veya biçim desteklenmiyor ({msg.SampleRate} Hz, {msg.Channels} kanal)"));
                    return;
                }
                _audioPlayer = player;
                Dispatcher.UIThread.Post(() => AddLog(loopbackTest ? "Uzak ses çalınıyor (test modunda aynı sesi biraz gecikmeli iki kez duyarsınız)" : "Uzak ses çalınıyor"));
            }
        }
        player.PlayFrame(msg.OpusData, msg.FrameSize, msg.Channels);
        ReportPlaybackStats(player);
    }

    /// <summary>
    /// This also clears the failure and warning flags and the stats counters, so the next remote
    /// session opens the device again and starts fresh statistics.
    /// </summary>
    private void StopRemoteAudio()
    {
        lock (_audioPlayerLock)
        {
            _audioPlayer?.Dispose();
            _audioPlayer = null;
        }
        _audioPlaybackFailed = false;
        _loopbackAudioWarned = false;
        _playStatsWindowStart = 0;
        _playStatsPackets = 0;
        _playStatsWindows = 0;
    }

    private void RecordToggle_Click(object? sender, RoutedEventArgs e)
    {
        // A second click stops the recording. The recorder is dropped, so the next click creates a
        // new one.
        if (_recorder != null && _recorder.IsRecording)
        {
            _recorder.Stop();
            AddLog($"Kayıt durduruldu: {_recorder.FrameCount} kare — {_recorder.FilePath}");
            RecordIcon.Text = "\uE7C8";
            RecordText.Text = "Kaydet";
            _recorder = null;
            return;
        }

        // Timestamped per session so repeated recordings don't silently overwrite each other.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "BelneTor");
        Directory.CreateDirectory(folder);
        var name = $"BelneTor_{DateTime.Now:yyyyMMdd_HHmmss}.avi";
        var path = Path.Combine(folder, name);
        // Size comes from the remote screen when viewing, then from the local broadcast when
        // hosting, and falls back to 1920x1080 when neither exists.
        int width = _viewerSession?.ScreenWidth ?? _broadcaster?.Width ?? 1920;
        int height = _viewerSession?.ScreenHeight ?? _broadcaster?.Height ?? 1080;

        _recorder = new SessionRecorder();
        if (_recorder.Start(path, width, height, 10))
        {
            AddLog("Kayıt başlatıldı: " + name);
            RecordIcon.Text = "\uE71A"; // stop
            RecordText.Text = "Durdur";
        }
        else
        {
            AddLog("Kayıt başlatılamadı");
            _recorder = null;
        }
    }

    // ============================================================
    // Monitor selection
    // ============================================================

    private int ShareMonitorIndexOrDefault()
    {
        var configured = _settings.ShareMonitorIndex;
        // A negative or stale index falls back to the first monitor. For example, a saved 2 with
        // only two monitors attached gives 0.
        return configured >= 0 && configured < _monitors.Count ? configured : 0;
    }

    private async void MonitorSelector_Changed(object? sender, SelectionChangedEventArgs e)
    {
        int idx = MonitorSelector.SelectedIndex;
        // When a failed switch is reverted, setting SelectedIndex re-enters this handler, and the
        // flag stops it from switching again. Index -1 means the selection was cleared.
        if (_revertingMonitorSelection || idx < 0 || idx >= _monitors.Count) return;

        // Persist before awaiting: if the switch fails, the catch below records the
        // monitor that is actually being shared instead of the rejected pick.
        if (_settings.ShareMonitorIndex != idx)
        {
            _settings.ShareMonitorIndex = idx;
            _settings.Save();
        }

        var bc = _broadcaster;
        if (bc == null) return;

        try
        {
            await bc.SwitchMonitorAsync(idx);
            ApplyBroadcastArea(bc);
            AddLog("Monitör değiştirildi: " + _monitors[idx].Name);
            RemoteResText.Text = $"Çözünürlük: {_monitors[idx].Width}x{_monitors[idx].Height}";
        }
        catch (Exception ex)
        {
            AddLog("Monitör değiştirme hatası: " + ex.Message);
            // Revert visual selection without triggering another switch
            int revert = bc.MonitorIndex;
            _revertingMonitorSelection = true;
            MonitorSelector.SelectedIndex = revert < _monitors.Count ? revert : -1;
            _revertingMonitorSelection = false;
            _settings.ShareMonitorIndex = revert;
            _settings.Save();
            // This pushes the geometry the broadcaster actually reports back to the viewers, so
            // their input mapping matches what is captured after the failure.
            ApplyBroadcastArea(bc);
        }
    }

    /// <summary>
    /// Sends the broadcaster's current monitor geometry to every connected viewer so their input
    /// is mapped to the monitor being captured, not the host's whole virtual desktop. Needed on
    /// multi-monitor hosts where the captured monitor doesn't start at the virtual desktop origin.
    /// </summary>
    private void ApplyBroadcastArea(ScreenBroadcaster broadcaster)
    {
        var area = broadcaster.Area;
        foreach (var session in _hostSessions.Values)
            session.Screen = area;
    }

    // ============================================================
    // Title bar drag and window controls
    // ============================================================

    private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == Avalonia.Controls.WindowState.Maximized
                    ? Avalonia.Controls.WindowState.Normal
                    : Avalonia.Controls.WindowState.Maximized;
            }
            else
            {
                BeginMoveDrag(e);
            }
        }
    }

    private void MinimizeButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeButton_Click(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState == Avalonia.Controls.WindowState.Maximized
            ? Avalonia.Controls.WindowState.Normal
            : Avalonia.Controls.WindowState.Maximized;
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    // ============================================================
    // Signaling connection
    // ============================================================

    private async void MainWindow_Opened(object? sender, EventArgs e)
    {
        UpdateServiceStatus();
        UpdateRemotePage();
        LoadMonitors();

        // This can fire off the UI thread, so changes are posted. Only the exact "Bağlı" text
        // counts as connected. Other states change just the status text and dot and leave the
        // remaining indicators as they were.
        _signaling.StatusChanged += status =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                StatusText.Text = status;
                bool connected = status == "Bağlı";
                StatusDot.Fill = connected ? FindBrush("SuccessBrush") : FindBrush("TextMutedBrush");
                if (connected)
                {
                    ReadyDot.Fill = FindBrush("SuccessBrush");
                    ReadyText.Text = "Çevrimiçi";
                    InputStatusDot.Fill = FindBrush("SuccessBrush");
                    SvcStatusDot.Fill = FindBrush("SuccessBrush");
                    SvcStatusLabel.Text = "Bağlı";
                    SvcStatusDetail.Text = OfficialServers.Describe(_connectedServerUrl);
                    HeaderSvcDot.Fill = FindBrush("SuccessBrush");
                    HeaderSvcText.Text = "Bağlı";
                }
            });
        };

        // Handlers are attached before any connect attempt below, so events raised during the
        // first connection are not missed.
        _signaling.ConnectionRequested += OnConnectionRequested;
        _signaling.PeerRouteReceived += OnPeerRouteReceived;
        _signaling.RelayTicketReceived += OnRelayTicketReceived;
        _signaling.Registered += OnSignalingRegistered;

        _signaling.Superseded += OnSignalingSuperseded;
        _signaling.ConnectionLost += OnSignalingConnectionLost;
        // Connection failure reasons go to the log so they can be diagnosed.
        _peerConnector.Diagnostic += msg =>
            Dispatcher.UIThread.Post(() => AddLog(msg));
        _upnp.Diagnostic += msg => Dispatcher.UIThread.Post(() => AddLog("[Ağ] " + msg));
        // A lease that could not be renewed is dropped; the endpoints are published again without it.
        _upnp.MappingLost += () => _ = PublishEndpointsAsync();
        _peerConnector.CandidatePinMismatch += endpoint => _auditLogger.LogUnauthorizedPeer(endpoint, null, "CandidateCertificateMismatch");
        // Switching Wi-Fi, VPN or toggling adapters changes our LAN addresses; re-announce
        // them (and re-map the port) so viewers can still reach us without restarting.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        _signaling.SessionEnded += OnSessionEnded;

        // 1. Start embedded server first (so local server is ready before client connects)
        bool serverStarted = true;
        if (OfficialServers.UseLocalServer)
        {
            try
            {
                await _embeddedServer.StartAsync();
                AddLog("Dahili sunucu başlatıldı (port 5050, geliştirici modu)");
            }
            catch (Exception ex)
            {
                serverStarted = false;
                AddLog("Dahili sunucu başlatılamadı: " + ex.Message);
            }
        }

        // 2. Start P2P listener
        try
        {
            // Port 0 lets the OS choose a free port. The chosen port is read back from Port for
            // display and for publishing.
            _listener.Start(0);
            PeerPortText.Text = $"P2P: {_listener.Port}";
            AddLog($"P2P dinleyici başlatıldı: port {_listener.Port}");
        }
        catch (Exception ex)
        {
            AddLog("P2P başlatma hatası: " + ex.Message);
        }

        _ = Task.Run(AcceptPeerConnections);

        // 3. Connect to server with retry
        if (serverStarted)
        {
            // serverStarted can only be false when the local server was required and failed. With
            // remote servers the connect always runs.
            await ConnectToServerWithRetryAsync();
        }
        else
        {
            StatusText.Text = "Çevrimdışı";
            StatusDot.Fill = FindBrush("WarningBrush");
            ReadyText.Text = "Sunucu başlatılamadı";
            SvcStatusLabel.Text = "Çevrimdışı";
            SvcStatusDetail.Text = "Port 5050 kullanımda olabilir";
            HeaderSvcText.Text = "Çevrimdışı";
        }

        // 4. Verify the license
        await VerifyLicenseAsync();
    }

    /// <summary>Service indicators from the current signaling state; before the first connect this is the neutral "connecting" state.</summary>
    private void UpdateServiceStatus()
    {
        if (_signaling.IsConnected)
        {
            SvcStatusDot.Fill = FindBrush("SuccessBrush");
            SvcStatusLabel.Text = "Bağlı";
            SvcStatusDetail.Text = OfficialServers.Describe(_connectedServerUrl);
            HeaderSvcDot.Fill = FindBrush("SuccessBrush");
            HeaderSvcText.Text = "Bağlı";
        }
        else
        {
            SvcStatusDot.Fill = FindBrush("TextMutedBrush");
            SvcStatusLabel.Text = "Bağlanıyor…";
            SvcStatusDetail.Text = "";
            HeaderSvcDot.Fill = FindBrush("TextMutedBrush");
            HeaderSvcText.Text = "Bağlanıyor…";
        }
    }

    /// <summary>Redraws the Remote page and the title-bar session badge for the current sessions.</summary>
    private void UpdateRemotePage()
    {
        var inSession = HasAnySession();
        HeaderSessionBadge.IsVisible = inSession;
        if (_broadcaster is { } bc)
            RemoteResText.Text = $"Çözünürlük: {bc.Width}x{bc.Height} · {_hostSessions.Count} izleyici";
        else if (_viewerSession != null)
            RemoteResText.Text = "Bağlı: " + ViewerHostName();
        else if (_monitors.Count > 0)
        {
            var m = _monitors[ShareMonitorIndexOrDefault()];
            RemoteResText.Text = $"Çözünürlük: {m.Width}x{m.Height}";
        }
        else
            RemoteResText.Text = "Oturum yok";

        // The device combos stay empty until first needed; an open Remote page is such a need.
        if (_currentPage == PageType.Remote)
        {
            if (!_cameraDevicesLoaded && !_cameraDevicesLoading) _ = LoadCameraDevicesAsync();
            if (!_micDevicesLoaded) LoadMicDevices();
        }
    }

    /// <summary>Fills the shared-monitor picker and selects the saved monitor without switching anything.</summary>
    private void LoadMonitors()
    {
        _monitors = ScreenCaptureFactory.GetMonitors();
        _revertingMonitorSelection = true;
        try
        {
            MonitorSelector.Items.Clear();
            foreach (var m in _monitors)
                MonitorSelector.Items.Add($"{m.Name} ({m.Width}x{m.Height})");
            MonitorSelector.SelectedIndex = _monitors.Count == 0 ? -1 : ShareMonitorIndexOrDefault();
        }
        finally
        {
            _revertingMonitorSelection = false;
        }
        if (_monitors.Count > 0)
        {
            var m = _monitors[ShareMonitorIndexOrDefault()];
            RemoteResText.Text = $"Çözünürlük: {m.Width}x{m.Height}";
        }
    }

    /// <summary>
    /// Connects and registers with the first candidate server that answers; the last failure is
    /// rethrown so the caller's retry loop sees it.
    /// </summary>
    private async Task ConnectToFirstReachableServerAsync()
    {
        Exception? last = null;
        foreach (var url in OfficialServers.Candidates)
        {
            try
            {
                // Set first: the "Bağlı" status that names the server is raised inside ConnectAsync.
                _connectedServerUrl = url;
                await _signaling.ConnectAsync(url, _localDeviceId, _deviceSecret);
                return;
            }
            catch (Exception ex)
            {
                last = ex;
                await _signaling.DisposeAsync();
            }
        }
        throw last ?? new InvalidOperationException("Sunucu listesi boş");
    }

    /// <summary>
    /// Tells the server where this host can be reached: LAN addresses, the listener port and the
    /// UPnP-mapped port. Runs off the UI thread and never throws.
    /// </summary>
    private async Task PublishEndpointsAsync()
    {
        if (!_signaling.IsConnected || _listener.Port == 0) return;
        try
        {
            await _signaling.PublishEndpointsAsync(new EndpointAdvertisement
            {
                LanAddresses = NetworkUtils.GetLanAddresses().Select(a => a.ToString()).Take(8).ToList(),
                ListenPort = _listener.Port,
                MappedPublicPort = _upnp.Current?.ExternalPort ?? 0,
            });
        }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() => AddLog("Uç noktalar yayınlanamadı: " + ex.Message));
        }
    }

    /// <summary>Playback diagnostics: the first three 10-second windows log what the player did.</summary>
    private void ReportPlaybackStats(AudioPlayer player)
    {
        var now = Environment.TickCount64;
        if (_playStatsWindowStart == 0) _playStatsWindowStart = now;
        _playStatsPackets++;
        if (now - _playStatsWindowStart < 10_000 || _playStatsWindows >= 3) return;

        _playStatsWindows++;
        var packets = _playStatsPackets;
        _playStatsPackets = 0;
        _playStatsWindowStart = now;
        var played = player.FramesPlayed;
        var dropped = player.FramesDropped;
        var buffered = player.BufferedMilliseconds;
        Dispatcher.UIThread.Post(() => AddLog(
            $"[Ses] Çalma: {packets} paket/10 sn, {played} kare çalındı, {dropped} düştü, tampon {buffered} ms"));
    }

    private IBrush FindBrush(string key)
    {
        // A missing key, or a resource that is not a brush, falls back to gray instead of
        // throwing.
        if (Avalonia.Application.Current!.Resources.TryGetValue(key, out var res) && res is IBrush brush) return brush;
        return Brushes.Gray;
    }

    private async Task ConnectToServerWithRetryAsync()
    {
        // Three attempts, with waits of 2 s after the first failure and 4 s after the second, so
        // about 6 s of waiting in total. The last failure sets the offline state with no extra
        // wait.
        const int maxAttempts = 3;
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // This method also runs from the thread-pool reconnect loop, so UI changes go
                // through the dispatcher.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var label = attempt > 1 ? $"Yeniden deneniyor ({attempt})..." : "Bağlanıyor...";
                    StatusText.Text = label;
                    ReadyText.Text = "Sunucuya bağlanıyor...";
                    SvcStatusLabel.Text = label;
                    HeaderSvcText.Text = label;
                });

                // The secret lives on disk: generating a fresh one per attempt would
                // make every connect below claim a different device ID.
                _deviceSecret ??= _deviceSecrets.GetOrCreate();

                await ConnectToFirstReachableServerAsync();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Falls back to the locally stored ID when the server reports none.
                    DeviceIdText.Text = FormatDeviceId(_signaling.DeviceId ?? _localDeviceId);
                    AddLog("Sunucuya bağlandı. Adres: " + _signaling.DeviceId +
                           (_signaling.RelayAvailable ? " (aktarıcı hazır)" : ""));
                });
                // Local endpoints are published before UPnP. The mapping runs without being
                // awaited and publishes again once it succeeds, so a slow router does not delay
                // coming online.
                await PublishEndpointsAsync();
                _ = MapPortIfUsefulAsync();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ReadyDot.Fill = FindBrush("SuccessBrush");
                    ReadyText.Text = "Çevrimiçi";
                    InputStatusDot.Fill = FindBrush("SuccessBrush");
                    SvcStatusDot.Fill = FindBrush("SuccessBrush");
                    SvcStatusLabel.Text = "Bağlı";
                    HeaderSvcDot.Fill = FindBrush("SuccessBrush");
                    HeaderSvcText.Text = "Bağlı";
                });
                break; // success
            }
            catch (Exception ex)
            {
                // Don't leak the partial connection before the next attempt.
                await _signaling.DisposeAsync();

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    AddLog($"Bağlantı denemesi {attempt} başarısız: {ex.Message}");
                });

                if (attempt == maxAttempts)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        StatusText.Text = "Çevrimdışı";
                        StatusDot.Fill = FindBrush("DangerBrush");
                        ReadyDot.Fill = FindBrush("WarningBrush");
                        ReadyText.Text = "Sunucuya bağlanılamadı";
                        InputStatusDot.Fill = FindBrush("DangerBrush");
                        SvcStatusDot.Fill = FindBrush("DangerBrush");
                        SvcStatusLabel.Text = "Çevrimdışı";
                        SvcStatusDetail.Text = "Sunucu erişilemez";
                        HeaderSvcDot.Fill = FindBrush("DangerBrush");
                        HeaderSvcText.Text = "Çevrimdışı";
                    });
                }
                else
                {
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt));
                }
            }
        }
    }

    private async Task MapPortIfUsefulAsync()
    {
        // The setting is read every time, so switching UPnP off stops the next refresh from mapping
        // the port again.
        if (!_settings.EnableUpnp || _listener.Port == 0) return;
        // The gateway is discovered by the mapper itself; the address the server saw is what the
        // router's external address should match.
        var observed = System.Net.IPAddress.TryParse(_signaling.ObservedAddress, out var address) ? address : null;
        var mapping = await _upnp.MapAsync(_listener.Port, observed);
        if (mapping != null)
        {
            Dispatcher.UIThread.Post(() => AddLog($"UPnP port haritalama başarılı: {mapping.ExternalAddress}:{mapping.ExternalPort}"));
            // Publishes again so viewers also receive the newly mapped external endpoint.
            await PublishEndpointsAsync();
        }
        else
        {
            Dispatcher.UIThread.Post(() => AddLog("UPnP port haritalama başarısız"));
        }
    }

    private async Task RefreshPortMappingAsync()
    {
        // Removes the old mapping first, because it points at an address that may have just
        // changed.
        if (_upnp != null)
            await _upnp.UnmapAsync();
        await PublishEndpointsAsync();
        await MapPortIfUsefulAsync();
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        // NetworkAddressChanged can fire many times in a burst; wait for it to
        // settle before republishing and renewing the port mapping once.
        var debounce = new CancellationTokenSource();
        // The swap installs this change's token and cancels the previous one in a single step.
        // Only the last event in a burst survives its 2.5 s wait. For example, events at 0 s, 1 s
        // and 2 s lead to a single refresh at about 4.5 s.
        Interlocked.Exchange(ref _networkChangeDebounce, debounce)?.Cancel();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2.5), debounce.Token);
            }
            catch (OperationCanceledException)
            {
                return; // a newer change arrived first
            }

            await RefreshPortMappingAsync();
        });
    }

    private void OnSignalingRegistered(DeviceRegistrationResponse response)
    {
        // Acts only when the server refused our preferred ID and returned a valid replacement.
        // Every other registration leaves the local ID unchanged.
        if (!response.PreferredIdRejected ||
            !DeviceId.IsValid(response.DeviceId))
            return;

        // The old ID is held by another installation on this server; adopt the one that
        // was just assigned.
        _localDeviceId = response.DeviceId;

        try
        {
            // Only IO and access errors are swallowed here. Any other exception from saving still
            // propagates.
            DeviceId.Save(response.DeviceId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Non-fatal: the server has already assigned the new ID for this session.
        }

        Dispatcher.UIThread.Post(() =>
        {
            DeviceIdText.Text = FormatDeviceId(response.DeviceId);
            AddLog("Eski cihaz adresi bu sunucuda başka bir cihaza ait; yeni adres: " + FormatDeviceId(response.DeviceId));
        });
    }

    private void OnSignalingSuperseded()
    {
        // Another BelneTor instance connected with this device address and took it over.
        Dispatcher.UIThread.Post(() =>
        {
            AddLog("Bu cihaz adresiyle başka bir BelneTor sunucuya bağlandı; bu pencere sunucudan ayrıldı");
            StatusText.Text = "Başka bir pencerede açık";
            StatusDot.Fill = FindBrush("WarningBrush");
            ReadyText.Text = "Başka bir BelneTor penceresi bu adresi kullanıyor";
        });
    }

    private void OnSignalingConnectionLost()
    {
        // The guard keeps repeated firings from starting more than one reconnect loop.
        if (_shuttingDown || Interlocked.Exchange(ref _reconnectLoopActive, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!_shuttingDown && !_signaling.IsConnected)
                {
                    await Task.Delay(TimeSpan.FromSeconds(15));
                    if (_shuttingDown) return;
                    await ConnectToServerWithRetryAsync();
                }
            }
            finally
            {
                // Cleared in finally so a later connection loss can start a new loop, even if this
                // one ended with an exception.
                Volatile.Write(ref _reconnectLoopActive, 0);
            }
        });
    }

    private static string FormatDeviceId(string id)
    {
        // Dashes and spaces are stripped, and nine characters are grouped 3-3-3. For example,
        // "123-456-789" becomes "123 456 789". Any other length returns the input unchanged,
        // separators included.
        var normalized = id.Replace("-", "").Replace(" ", "");
        if (normalized.Length == DeviceId.Length)
        {
            return $"{normalized[..3]} {normalized[3..6]} {normalized[6..]}";
        }
        return id;
    }

    // ============================================================
    // Peer connection (host side)
    // ============================================================

    private Task AcceptPeerConnections()
    {
        return _peerGate.RunAsync(HandleIncomingPeerAsync);
    }

    private void OnPeerRejected(PeerRejection rejection)
    {
        var detail = rejection.Reason switch
        {
            PeerRejectReason.RateLimited => "çok fazla başarısız deneme, adres geçici olarak engellendi",
            PeerRejectReason.TooManyConcurrent => "eşzamanlı bağlantı sınırı aşıldı",
            PeerRejectReason.HandshakeTimedOut => "el sıkışma zaman aşımı",
            PeerRejectReason.TokenExpired => "oturum anahtarının süresi dolmuş",
            PeerRejectReason.NoSessionToken => "oturum anahtarı yok",
            PeerRejectReason.UnknownSession => "onaylanmış oturum bulunamadı",
            PeerRejectReason.TokenUsedByAnother or PeerRejectReason.WrongTokenKind => "geçersiz oturum anahtarı",
            _ => "geçersiz el sıkışma",
        };

        // Rate-limit and concurrency rejections are not logged. Only the remaining reasons reach
        // the log.
        if (rejection.Reason is PeerRejectReason.RateLimited or PeerRejectReason.TooManyConcurrent)
            return;

        Dispatcher.UIThread.Post(() =>
            AddLog($"[GÜVENLİK] Yetkisiz P2P bağlantı denemesi reddedildi: {rejection.RemoteAddress} ({detail})"));
    }

    private async Task HandleIncomingPeerAsync(AdmittedPeer admitted)
    {
        var conn = admitted.Connection;
        conn.Stats = _connectionStats;

        try
        {
            var peerId = admitted.Approval.ViewerDeviceId;
            var peerName = Core.Security.DisplayNameSanitizer.Sanitize(admitted.Join.DisplayName);

            // A peer has arrived for this session, so any pending relay wait for it is cancelled.
            CancelHostRelayWait(admitted.Approval.SessionId);

            bool relayed = admitted.Connection.IsRelayed;
            Dispatcher.UIThread.Post(() => AddLog("P2P bağlantısı doğrulandı (" + (relayed ? "aktarıcı" : "doğrudan") + ")"));

            // Refuse new participants once the plan's meeting size is reached.
            if (!_hostSessions.ContainsKey(peerId) && !_featureGate.CanAcceptParticipant(_hostSessions.Count))
            {
                int planCap = _featureGate.MaxMeetingParticipants;
                Dispatcher.UIThread.Post(() => AddLog($"{FormatDeviceId(peerId)} alınmadı: toplantı dolu (bu planda en fazla {planCap} kişi)"));
                await conn.DisposeAsync();
                return;
            }

            // Broadcasters are created for the first viewer and disposed when the last one leaves.
            // A new first viewer therefore captures the currently saved monitor.
            if (_broadcaster == null)
            {
                _broadcaster = new ScreenBroadcaster(ShareMonitorIndexOrDefault());
                _broadcaster.ClientDisconnected += OnBroadcastClientDisconnected;
                _broadcaster.Diagnostic += msg => Dispatcher.UIThread.Post(() => AddLog("[Paylaşım] " + msg));
            }
            // The host's granted permissions decide whether screen and audio are sent.
            var perms = _hostPermissions;
            // The broadcaster is shared, so this pause state applies to every connected viewer,
            // based on the host permissions at the moment this viewer joins.
            _broadcaster.Paused = !perms.HasFlag(ConnectionPermissions.ViewScreen);
            _broadcaster.AddClient(peerId, conn);

            if (_audioBroadcaster == null)
            {
                _audioBroadcaster = new AudioBroadcaster();
                _audioBroadcaster.ClientDisconnected += OnBroadcastClientDisconnected;
                _audioBroadcaster.Diagnostic += msg => Dispatcher.UIThread.Post(() => AddLog("[Ses] " + msg));
            }
            _audioBroadcaster.Paused = !perms.HasFlag(ConnectionPermissions.Audio);
            _audioBroadcaster.AddClient(peerId, conn);

            var session = new RemoteSession(conn, admitted.Approval.SessionId, peerId,
                _hostPermissions & admitted.Approval.Permissions, isHost: true);
            session.Screen = _broadcaster.Area;
            // Reads _broadcaster when the request arrives. It can be null by then, once the last
            // viewer has left.
            session.ScreenRefreshRequested += () => _broadcaster?.RequestRefresh(peerId);
            _remoteCursors.Register(peerId, peerName, FormatDeviceId(peerId));
            // Remote input is the activity that keeps the idle timeout from ending the session.
            session.RemoteMouseApplied += () => { _remoteCursors.NotifyActivity(peerId); ResetActivityTimer(); };
            session.ChatReceived += msg => Dispatcher.UIThread.Post(() =>
            {
                _sessionControlWindow?.HandleIncomingChat(msg);
                AddLog("Mesaj alındı: " + msg.SenderDeviceId);
            });
            WireFileTransferEvents(session);
            // The person's name when they named themselves, otherwise their ID.
            var who = peerName.Length > 0 ? peerName : FormatDeviceId(peerId);
            // A reconnect with the same id replaces the earlier session; its decoder is released.
            if (_hostCameraDecoders.TryRemove(peerId, out var previousDecoder)) previousDecoder.Dispose();
            _hostCameraDecoders[peerId] = WireHostCamera(session, peerId, who);
            WireRemoteMic(session, who);
            AddSpeaker(session, FormatDeviceId(peerId), who);
            WireHostPresenter(session, peerId);
            WireHostMeetingAudio(session, peerId);

            // A viewer joining while the broadcaster is relaying starts with input suspended.
            if (_broadcaster.IsRelaying)
            {
                session.InputSuspended = true;
            }

            session.LatencyMeasured += ms =>
            {
                _connectionStats.RecordLatency(ms);
            };

            // Only the peer's current session cleans up; a replaced one leaves its successor alone.
            session.Disconnected += () =>
            {
                if (_hostSessions.TryGetValue(peerId, out var current) && ReferenceEquals(current, session))
                    OnHostPeerDisconnected(peerId);
            };

            // The session is stored before Start, so a Disconnected raised during Start finds it
            // in _hostSessions and it gets cleaned up. An earlier session of the same peer is
            // ended.
            if (_hostSessions.TryGetValue(peerId, out var previous)) _ = previous.DisposeAsync();
            _hostSessions[peerId] = session;
            session.Start();
            // Camera and mic state are sent only when those local devices are active. These sends
            // are not awaited.
            if (_camera != null) _ = SendCameraStateQuietlyAsync(session, true);
            if (_mic != null) _ = SendMicStateQuietlyAsync(session, true);
            _ = SendPeerProfileQuietlyAsync(session);

            Dispatcher.UIThread.Post(() =>
            {
                var label = peerName.Length > 0 ? peerName + " (" + FormatDeviceId(peerId) + ")" : FormatDeviceId(peerId);
                AddLog($"Viewer bağlandı: {label} (toplam: {_hostSessions.Count})");
                AddHostPeer(peerId, peerName);
                // Anyone connecting while a meeting is running joins it.
                JoinMeetingInProgress(session);

                UpdateHostStatus();
                UpdateRemotePage();
                _clipboardService.Start(this);
                _deviceManager.UpdateLastConnected(peerId);
                StartSessionTimeoutTimer();
                StartStatsTimer();
            });
        }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() => AddLog("Peer handshake hatası: " + ex.Message));
            await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// The screen broadcaster, the audio broadcaster and the session can each report the same peer.
    /// The cleanup may therefore run more than once: the TryRemove calls dispose things only once,
    /// while the history, removal and UI steps repeat.
    /// </summary>
    private void OnBroadcastClientDisconnected(string peerId)
    {
        OnHostPeerDisconnected(peerId);
    }

    private void OnHostPeerDisconnected(string peerId)
    {
        if (_hostSessions.TryRemove(peerId, out var session))
        {
            _ = session.DisposeAsync();
        }

        // The history entry is completed even when no session was found for this peer.
        _sessionHistory.CompleteEntry(peerId, SessionResult.Completed);

        _broadcaster?.RemoveClient(peerId);
        _audioBroadcaster?.RemoveClient(peerId);

        if (_hostCameraDecoders.TryRemove(peerId, out var peerDecoder))
            peerDecoder.Dispose();

        Dispatcher.UIThread.Post(() =>
        {
            AddLog($"Viewer ayrıldı: {FormatDeviceId(peerId)} (kalan: {_hostSessions.Count})");
            OnMeetingPeerLeft(peerId);
            _remoteCursors.Remove(peerId);
            CloseCameraPeerWindow(peerId);
            _cameraPeerWindowsClosedByUser.Remove(peerId);
            _sessionControlWindow?.RemovePeer(peerId);

            UpdateHostStatus();
            UpdateRemotePage();
            RefreshRecentPage();

            // Checked on the UI thread after the post. If another viewer joined in between, the
            // broadcasters are kept.
            if (_hostSessions.IsEmpty)
            {
                // The next viewer gets the defaults back, not whatever this one was denied.
                _hostPermissions = ConnectionPermissions.All;
                HideSessionPanel();
                CloseSpeakerOverlay();
                // A meeting has nobody left to serve.
                _meetingWindow?.Close();
                if (_broadcaster != null)
                {
                    _ = _broadcaster.DisposeAsync();
                    _broadcaster = null;
                }

                _audioBroadcaster?.Dispose();
                _audioBroadcaster = null;
            }
        });
    }

    private void AddHostPeer(string peerId, string? name = null)
    {
        EnsureSessionPanel();

        var speaker = _hostSessions.TryGetValue(peerId, out var sess)
            ? _speakers.Find(sess)
            : null;
        // An empty name is passed as null.
        _sessionControlWindow!.AddPeer(peerId, name is { Length: > 0 } ? name : null, speaker, muted => SetMutedForAll(peerId, muted));
        EnsureSpeakerOverlay();
    }

    private void UpdateHostStatus()
    {
        var count = _hostSessions.Count;
        if (count > 0)
        {
            ReadyDot.Fill = FindBrush("SuccessBrush");
            ReadyText.Text = $"Ekran paylaşılıyor ({count} cihaz)";
        }
        else
        {
            // With no viewers only the text is reset. ReadyDot keeps its current fill.
            ReadyText.Text = "Çevrimiçi";
        }
    }
}
