/*
 * Camera and microphone device selection, local mic capture, remote mic playback and license
 * display for the main window, plus studio setup, the log list and window shutdown. Device lists
 * fill combo boxes under a "populating" flag so that programmatic selection never overwrites saved
 * settings. Local mic frames fan out to every target session, and remote frames play through one
 * lazily created player per session. License info comes from a refresh or heartbeat, goes into the
 * feature gate, and then drives the plan text, colours and limits. Closing the window defers
 * itself while a recording or stream finishes, then tears everything down in order.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using BelneTor.Client.Services;
using BelneTor.Client.Services.Studio;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;
using BelneTor.Core.Security;

namespace BelneTor.Client.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Kamera aygıtlarını FFmpeg ile listeler; listenin sonuna test görüntüsü eklenir.
    /// </summary>
    private async Task LoadCameraDevicesAsync()
    {
        // Reentrancy guard: a second call while a scan is running returns at once instead of
        // starting a parallel FFmpeg probe.
        if (_cameraDevicesLoading) return;
        _cameraDevicesLoading = true;
        try
        {
            // Locating the FFmpeg executable may touch the file system, so it runs on the thread
            // pool to keep the UI thread free.
            var ffmpeg = await Task.Run(FfmpegRecorder.FindFfmpeg);
            if (ffmpeg is null)
            {
                // _cameraDevicesLoaded stays false on this path, so a later call scans again once
                // FFmpeg has been installed.
                SetCameraDevices(Array.Empty<CameraDevice>(), "FFmpeg gerekli (kamerayı açınca indirilir)");
                return;
            }
            IReadOnlyList<CameraDevice> devices;
            // A listing failure of the caught kinds is logged and treated like an empty list, so
            // the combo still offers the test pattern.
            try { devices = await CameraCapture.ListDevicesAsync(ffmpeg); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or System.OperationCanceledException or IOException)
            {
                AddLog("[Kamera] Kameralar listelenemedi: " + ex.Message);
                devices = Array.Empty<CameraDevice>();
            }
            if (devices.Count == 0)
                AddLog("[Kamera] Bu bilgisayarda kamera bulunamadı; denemek için \"Test görüntüsü\" seçilebilir");
            // The test pattern is always appended, so after a successful scan the combo has at
            // least one entry even with no real camera.
            SetCameraDevices(
                devices.Append(CameraDevice.TestPattern).ToArray(),
                devices.Count == 0 ? "Kamera bulunamadı" : "Kamera seçin");
            _cameraDevicesLoaded = true;
        }
        finally { _cameraDevicesLoading = false; }
    }

    /// <summary>
    /// Replaces the cached device list and rebuilds the combo; _cameraDevices and the combo items
    /// share indexes, which the change handler relies on.
    /// </summary>
    private void SetCameraDevices(IReadOnlyList<CameraDevice> devices, string placeholder)
    {
        _cameraDevices = devices;
        // While this flag is set, CameraDeviceCombo_Changed ignores the selection events raised by
        // Clear and SelectedIndex, so they are not saved as a user choice.
        _populatingCameraCombo = true;
        try
        {
            CameraDeviceCombo.Items.Clear();
            foreach (var device in devices) CameraDeviceCombo.Items.Add(device.DisplayName);
            var selected = -1;
            for (var i = 0; i < devices.Count; i++)
                if (devices[i].InputName == _settings.CameraDevice) { selected = i; break; }
            // The saved input name is matched first; with no match, selected stays -1 and Math.Max
            // picks index 0. An empty list leaves no selection.
            CameraDeviceCombo.SelectedIndex = devices.Count == 0 ? -1 : Math.Max(selected, 0);
            CameraDeviceCombo.PlaceholderText = placeholder;
        }
        finally { _populatingCameraCombo = false; }
    }

    private void CameraDeviceCombo_Changed(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (_populatingCameraCombo) return;
        var index = CameraDeviceCombo.SelectedIndex;
        // Guards against -1 (cleared combo) and any index outside the cached list.
        if (index < 0 || index >= _cameraDevices.Count) return;
        _settings.CameraDevice = _cameraDevices[index].InputName;
        _settings.Save();
    }

    /// <summary>FFmpeg yoksa indirmeyi önerir; onaylandıysa indirir ve aygıtların yeniden taranmasını sağlar.</summary>
    private async Task<string?> AskDownloadFfmpegForCameraAsync()
    {
        var dialog = new ConfirmDialog(
            "FFmpeg gerekli",
            "Kamera görüntüsü FFmpeg ile alınır. Yaklaşık 200 MB, bir kez GitHub (BtbN/FFmpeg-Builds) üzerinden indirilir ve SHA-256 ile doğrulanır.",
            new[]
            {
                new ConfirmChoice("cancel", "İptal"),
                new ConfirmChoice("download", "İndir", true)
            });
        // Any result other than "download", including closing the dialog, counts as cancel and
        // yields null.
        if (await dialog.ShowDialog<string>(this) != "download") return null;
        AddLog("FFmpeg indiriliyor…");
        // Progress may be reported off the UI thread, so each status is posted to the dispatcher
        // before touching the placeholder.
        var path = await FfmpegRecorder.DownloadFfmpegAsync(
            status => Dispatcher.UIThread.Post(() => CameraDeviceCombo.PlaceholderText = status));
        if (path is null) { AddLog("FFmpeg indirilemedi"); return null; }
        // aygıtlar bir sonraki açılışta taranır (ffmpeg artık kurulu)
        _cameraDevicesLoaded = false;
        return path;
    }

    /// <summary>Mikrofonun gideceği oturumlar: test modunda tüm host oturumları,
    /// aksi halde tüm oturumlar.</summary>
    private List<RemoteSession> MicTargets()
        => _testModeActive ? [.. _hostSessions.Values] : AllSessions();

    /// <summary>
    /// Subscribes to one session's mic events; participant is the name shown in the log and in the
    /// "mic on" label.
    /// </summary>
    private void WireRemoteMic(RemoteSession session, string participant)
    {
        session.MicAudioReceived += msg => PlayRemoteMic(session, msg);
        // State changes arrive off the UI thread; the post keeps _remoteMicsOn updates and label
        // refresh in UI order.
        session.MicStateReceived += on => Dispatcher.UIThread.Post(() =>
        {
            if (on) _remoteMicsOn[session] = participant;
            else { _remoteMicsOn.TryRemove(session, out _); StopRemoteMic(session); }
            UpdateRemoteMicText();
            AddLog(on ? $"[Mikrofon] {participant} mikrofonunu açtı" : $"[Mikrofon] {participant} mikrofonunu kapattı");
        });
        // Closed can fire on any thread: the player is stopped directly and the label is refreshed
        // only if this session was listed as on.
        session.Closed += () =>
        {
            StopRemoteMic(session);
            if (_remoteMicsOn.TryRemove(session, out _))
                Dispatcher.UIThread.Post(UpdateRemoteMicText);
        };
    }

    /// <summary>Karşı tarafın mikrofon karesini çalar; ilk karede oynatıcı açılır.</summary>
    private void PlayRemoteMic(RemoteSession session, BelneTor.Core.Protocol.AudioDataMessage msg)
    {
        // With audio disabled, frames are dropped and no player is created.
        if (!_audioEnabled) return;
        if (!_micPlayers.TryGetValue(session, out var player))
        {
            // konuşmacı kaydı varsa ölçer, sessize alma ve ses düzeyi ondan alınır
            var speaker = _speakers.Find(session);
            // A new player copies the meter, mute flag and volume from the matching speaker entry;
            // without one it is unmuted at full volume 1.
            player = new AudioPlayer { Meter = speaker?.Meter, Silenced = speaker?.Silenced == true, Volume = speaker?.Volume ?? 1f };
            // The first frame's sample rate and channel count fix the player's format for the
            // whole stream.
            if (!player.Start(msg.SampleRate, msg.Channels))
            {
                player.Dispose();
                // On a failed start, null is still stored below, so later frames for this session
                // skip playback instead of retrying the device every frame.
                player = null;
                Dispatcher.UIThread.Post(() => AddLog("[Mikrofon] Karşı tarafın sesi çalınamadı (ses çıkışı açılamadı)"));
            }
            // Two frames can race to create a player; the loser disposes its own and uses the one
            // already stored.
            if (!_micPlayers.TryAdd(session, player))
            {
                player?.Dispose();
                _micPlayers.TryGetValue(session, out player);
            }
        }
        // A null player (failed start) silently drops the frame.
        player?.PlayFrame(msg.OpusData, msg.FrameSize, msg.Channels);
    }

    private void StopRemoteMic(RemoteSession session)
    {
        if (_micPlayers.TryRemove(session, out var player))
            player?.Dispose();
    }

    /// <summary>
    /// Distinct collapses several sessions owned by the same participant into one name.
    /// </summary>
    private void UpdateRemoteMicText()
    {
        var names = _remoteMicsOn.Values.Distinct().ToList();
        RemoteMicText.IsVisible = names.Count > 0;
        RemoteMicText.Text = names.Count > 0 ? "Mikrofonu açık: " + string.Join(", ", names) : "";
    }

    private async void MicToggle_Click(object? sender, RoutedEventArgs e) => await ToggleMicAsync();

    private async Task ToggleMicAsync()
    {
        // Toggling is async; this flag makes a second click during an open or close attempt do
        // nothing.
        if (_micBusy) return;
        _micBusy = true;
        try
        {
            // A running mic makes this call a toggle-off.
            if (_mic is not null) { StopMic("Mikrofon kapatıldı"); return; }
            if (!HasAnySession()) { AddLog("Mikrofon yalnızca bir oturum sırasında açılabilir"); return; }
            // Devices are enumerated lazily on first use, which also fills MicDeviceCombo.
            if (!_micDevicesLoaded) LoadMicDevices();
            var selectedMic = MicDeviceCombo.SelectedIndex;
            if (selectedMic < 0 || selectedMic >= _micDevices.Count) { AddLog("Mikrofon bulunamadı"); return; }
            var mic = new MicrophoneCapture();
            mic.FrameReady += OnLocalMicFrame;
            mic.Level += OnLocalMicLevel;
            // kendi konuşma göstergem için PCM kareleri ölçere aktarılır
            mic.PcmFrame += pcm => _selfSpeaker.Meter.Push(pcm, 1, 48000, Environment.TickCount64);
            // The identity check ignores faults from a mic that has already been replaced or
            // stopped, so a stale instance cannot close the current one.
            mic.Faulted += reason => Dispatcher.UIThread.Post(() =>
            {
                if (ReferenceEquals(_mic, mic)) StopMic($"[Mikrofon] {reason}");
            });
            // On failure the capture is disposed before _mic is assigned, so state stays "off".
            if (!mic.Start(_micDevices[selectedMic].DeviceNumber))
            {
                mic.Dispose();
                AddLog("Mikrofon açılamadı; başka bir uygulama kullanıyor olabilir");
                return;
            }
            _mic = mic;
            UpdateMicUi();
            AddLog($"Mikrofon açıldı: {_micDevices[selectedMic].Name}");
            // Each target gets the "on" state in turn; every send is capped at 5 seconds by
            // SendMicStateQuietlyAsync.
            foreach (var session in MicTargets())
                await SendMicStateQuietlyAsync(session, true);
        }
        finally { _micBusy = false; }
    }

    private void StopMic(string? logMessage)
    {
        // _mic is cleared before any other work, so re-entry (for example via Faulted) finds null
        // and returns.
        var mic = _mic;
        if (mic is null) return;
        _mic = null;
        mic.FrameReady -= OnLocalMicFrame;
        mic.Level -= OnLocalMicLevel;
        // Disposal runs on the thread pool so a slow audio device release does not block the UI
        // thread.
        _ = Task.Run(mic.Dispose);
        UpdateMicUi();
        foreach (var session in MicTargets())
            _ = SendMicStateQuietlyAsync(session, false);
        if (logMessage is not null) AddLog(logMessage);
    }

    /// <summary>Kare yolunda çağrılır; kare her hedef oturumun kuyruğuna eklenir.</summary>
    private void OnLocalMicFrame(AudioDataMessage frame)
    {
        // Targets are re-read for every frame, so sessions added or removed mid-talk are picked up
        // at once.
        foreach (var session in MicTargets())
            session.QueueMicAudio(frame);
    }

    // Seviye UI'a seyrekleştirilerek aktarılır; çubukta karekök ölçeği kullanılır
    private void OnLocalMicLevel(float level)
    {
        if (level > _micLevelPeak) _micLevelPeak = level;
        // Exchange returns 1 when an update is already queued; that post will read the peak
        // recorded here.
        if (Interlocked.Exchange(ref _micLevelPostPending, 1) == 1) return;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before reading the peak, so a level arriving after this point
            // queues a fresh update.
            Volatile.Write(ref _micLevelPostPending, 0);
            var peak = _micLevelPeak;
            _micLevelPeak = 0;
            // Square root lifts quiet levels on the bar: a peak of 0.25 shows as 0.5. The bar
            // shows 0 once the mic has stopped.
            MicLevelBar.Value = _mic is null ? 0 : Math.Sqrt(Math.Clamp(peak, 0f, 1f));
        }, DispatcherPriority.Background);
    }

    private void UpdateMicUi()
    {
        var active = _mic is not null;
        MicToggleBtn.Content = active ? "Mikrofonu Kapat" : "Mikrofonu Aç";
        MicToggleBtn.Classes.Set("primary", !active);
        MicToggleBtn.Classes.Set("danger", active);
        MicLiveBadge.IsVisible = active;
        MicLevelBar.IsVisible = active;
        if (!active) MicLevelBar.Value = 0;
        // The device cannot be changed while capturing; the user must stop the mic first.
        MicDeviceCombo.IsEnabled = !active;
        _viewerWindow?.SetLocalMicActive(active);
    }

    /// <summary>
    /// Sends the mic state without letting a failure or hang reach the caller.
    /// </summary>
    private static async Task SendMicStateQuietlyAsync(RemoteSession session, bool enabled)
    {
        try
        {
            // asla sonsuz beklemez (hayalet bağlantı/yavaş hat): 5 sn'de vazgir
            await session.SendMicStateAsync(enabled).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException
            or TimeoutException or OperationCanceledException) { }
    }

    private void LoadMicDevices()
    {
        _micDevices = MicrophoneCapture.GetDevices();
        _micDevicesLoaded = true;
        // Same guard as the camera combo: programmatic selection must not trigger a settings save.
        _populatingMicCombo = true;
        try
        {
            MicDeviceCombo.Items.Clear();
            foreach (var (_, name) in _micDevices) MicDeviceCombo.Items.Add(name);
            // Matched by device number; with no match, FindIndex gives -1 and the first device is
            // chosen.
            var selected = _micDevices.FindIndex(d => d.DeviceNumber == _settings.SessionMicrophoneIndex);
            MicDeviceCombo.SelectedIndex = _micDevices.Count == 0 ? -1 : Math.Max(selected, 0);
        }
        finally { _populatingMicCombo = false; }
    }

    private void MicDeviceCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_populatingMicCombo) return;
        var index = MicDeviceCombo.SelectedIndex;
        if (index < 0 || index >= _micDevices.Count) return;
        _settings.SessionMicrophoneIndex = _micDevices[index].DeviceNumber;
        _settings.Save();
    }

    private void InitStudio()
    {
        // ayarlardaki özel yayın sunucusu adresleri şifreli depoya taşınır
        var streamServers = new StreamServerStore();
        // Settings are saved only when the migration actually moved something.
        if (StudioController.MoveCustomServersToStore(_settings, streamServers))
        {
            _settings.Save();
            AddLog("Özel yayın sunucusu adresi şifreli depoya taşındı");
        }
        var studio = new StudioController(_settings, AddLog, new StudioControllerOptions
        {
            ServerStore = streamServers,
            VideoCap = () => _featureGate.VideoCap
        });
        _studio = studio;
        StreamPage.Attach(studio, _settings, AddLog);
        SettingsStreamPanel.Attach(studio, _settings, AddLog);
        StreamPage.OpenSettingsRequested += () =>
        {
            NavigateTo(PageType.Settings);
            SwitchSettingsTab("stream");
        };
        // Settings edits are applied to the running studio first, then the stream page is redrawn
        // with the new values.
        SettingsStreamPanel.SettingsChanged += () =>
        {
            studio.ApplySettings();
            StreamPage.Refresh();
        };
        // Hotkey registration runs unawaited; the ids it returns are only logged.
        _ = ApplyStudioHotkeysAsync(studio);
    }

    private async Task ApplyStudioHotkeysAsync(StudioController studio)
    {
        var ids = await studio.ApplyHotkeysAsync();
        foreach (var id in ids)
            AddLog("Kısayol: " + id);
    }

    private void AddLog(string message)
    {
        // The message is also written to the application log.
        AppLog.Write(message);
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        // Newest entries are inserted at the top; beyond 100 the oldest (last) entry is dropped.
        // Callers on other threads post through the dispatcher.
        _logItems.Insert(0, line);
        if (_logItems.Count > 100)
            _logItems.RemoveAt(_logItems.Count - 1);
    }

    private void ClearLog_Click(object? sender, RoutedEventArgs e) => _logItems.Clear();

    /// <summary>
    /// async void: e.Cancel must be set before the first await, because the window decides whether
    /// to close as soon as the handler yields.
    /// </summary>
    private async void MainWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        _shuttingDown = true;
        StopUpdateChecks();
        // Kayıt sürerken kapatılırsa kapanış iptal edilir, kayıt tamamlanır ve pencere yeniden kapatılır.
        if (!_closingAfterRecording
            && (_recSession is not null || _recStopTask is { IsCompleted: false }))
        {
            e.Cancel = true;
            _closingAfterRecording = true;
            AddLog("Kayıt kaydediliyor, uygulama ardından kapanacak…");
            await StopStandaloneRecordingAsync();
            Close();
            return;
        }
        // The same deferral applies to an active studio stream or recording, guarded by its own
        // flag.
        if (!_closingAfterStudio && _studio is { IsStreaming: true } or { IsRecording: true })
        {
            e.Cancel = true; // yayın/kayıt önce kapatılır, ardından pencere kapanır
            _closingAfterStudio = true;
            AddLog("Canlı yayın/kayıt kapatılıyor, uygulama ardından kapanacak…");
            await _studio.DisposeAsync();
            Close();
            return;
        }
        // Reaching here, the close is not cancelled; the remaining awaits keep running while the
        // window goes away.
        if (_studio is not null) await _studio.DisposeAsync();
        StopSessionTimeoutTimer();
        _clipboardService.Dispose();
        _sessionControlWindow?.StopAndClose();
        _sessionControlWindow = null;
        StopCamera(null);
        StopMic(null);
        // Keys are copied first because closing a peer window changes the dictionary being
        // iterated.
        foreach (var peerId in _cameraPeerWindows.Keys.ToList()) CloseCameraPeerWindow(peerId);
        foreach (var session in _hostSessions.Values)
        {
            await session.EndAsync();
            await session.DisposeAsync();
        }
        _hostSessions.Clear();
        if (_viewerSession is not null) await _viewerSession.DisposeAsync();
        if (_broadcaster is not null) await _broadcaster.DisposeAsync();
        _audioBroadcaster?.Dispose();
        _audioPlayer?.Dispose();
        StopLivePreview();
        _recUiTimer?.Stop();
        HideRecordingOverlay();
        _remoteCursors.Dispose();
        _cursorCompositor.Dispose();
        _licenseClient.Dispose();
        NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
        // Copied to an array for the same reason: cancelling a wait removes its entry.
        foreach (var sessionId in _hostRelayWaits.Keys.ToArray()) CancelHostRelayWait(sessionId);
        if (_upnp is not null) await _upnp.DisposeAsync();
        _listener.Dispose();
        await _signaling.DisposeAsync();
        await _embeddedServer.DisposeAsync();
    }

    /// <summary>Uzak sunucudan lisans/deneme durumunu çeker.</summary>
    private async Task VerifyLicenseAsync()
    {
        // Refresh fetches the plan for this device; the feature gate is updated before the UI so
        // limits read from the gate are current.
        var info = await _licenseClient.RefreshAsync(_localDeviceId);
        _featureGate.License = info;
        UpdateLicenseUI(info);
        // The heartbeat is started only after the first refresh; later changes arrive through
        // OnLicenseChanged.
        _licenseClient.StartHeartbeat(_localDeviceId);
        AddLog("Lisans: " + DescribePlan(info));
        PromptAccountIfRequired(info);
    }

    /// <summary>Periyodik heartbeat ile lisans değiştiğinde (UI iş parçacığı dışından da gelir).</summary>
    private void OnLicenseChanged(LicenseInfo info) =>
        Dispatcher.UIThread.Post(() =>
        {
            _featureGate.License = info;
            UpdateLicenseUI(info);
            // The settings details are rebuilt only while that panel is visible.
            if (SettingsLicensePanel.IsVisible) RefreshLicenseSettings();
            PromptAccountIfRequired(info);
        });

    /// <summary>Kapasite/video/stüdyo/kayıt özellikleri yeni planın sınırlarına yeniden hizalanır.</summary>
    private void ApplyPlanLimits()
    {
        // Recorder video options are rebuilt only when the recorder page is shown and idle;
        // otherwise only the performance hint is refreshed.
        if (RecorderPage.IsVisible && !_isRecording) PopulateRecorderVideoOptions();
        else UpdatePerformanceHint();
        _studio?.ApplySettings();
        SettingsStreamPanel.Load();
        StreamPage.Refresh();
    }

    private void PromptAccountIfRequired(LicenseInfo info)
    {
        // The prompt shows once per expiry; when an account is no longer required, the flag resets
        // so a later expiry prompts again.
        if (!info.AccountRequired) { _accountRequiredShown = false; return; }
        if (_accountRequiredShown) return;
        _accountRequiredShown = true;
        AddLog("Deneme süresi doldu: bağlantılar için BelneTor hesabı gerekiyor");
        ShowAccountLinkWindow(trialEnded: true);
    }

    private void ShowAccountLinkWindow(bool trialEnded)
    {
        // Only one link window at a time; a repeat request brings the existing one to the front.
        if (_accountLinkWindow is not null)
        {
            _accountLinkWindow.Activate();
            return;
        }
        var window = new AccountLinkWindow(_licenseClient, _localDeviceId, trialEnded);
        _accountLinkWindow = window;
        window.Closed += (_, _) =>
        {
            _accountLinkWindow = null;
            // Only a Linked result is logged, with the account address when one was returned.
            if (window.Result is { Status: DeviceLinkStatus.Linked } result)
            {
                var account = result.AccountEmail;
                AddLog(account is { Length: > 0 }
                    ? $"Bu bilgisayar BelneTor hesabına bağlandı: {account}"
                    : "Bu bilgisayar BelneTor hesabına bağlandı");
            }
            // sonuç ne olursa olsun güncel plan uygulanır
            _featureGate.License = _licenseClient.Current;
            // The client's current license is applied whether linking succeeded, failed or was
            // cancelled.
            UpdateLicenseUI(_licenseClient.Current);
            if (SettingsLicensePanel.IsVisible) RefreshLicenseSettings();
        };
        window.Show(this);
    }

    private void UpdateLicenseUI(LicenseInfo info)
    {
        LicensePlanText.Text = DescribePlan(info);
        // Patterns are tested in order: account required and invalid both warn before paid
        // (accent); anything else shows success.
        LicenseDot.Fill = info switch
        {
            { AccountRequired: true } => FindBrush("WarningBrush"),
            { Valid: false } => FindBrush("WarningBrush"),
            { IsPaid: true } => FindBrush("AccentBrush"),
            _ => FindBrush("SuccessBrush")
        };
        ApplyPlanLimits();
    }

    private static string DescribePlan(LicenseInfo info)
    {
        if (info.AccountRequired) return "Hesap gerekli";
        if (!info.Valid && info.Message is { Length: > 0 } m) return m;
        if (info.Plan == "trial")
            return info.TrialEndsAtUtc is { } t
                ? $"Deneme · {Math.Max(0, (int)Math.Ceiling((t - DateTime.UtcNow).TotalDays))} gün kaldı"
                : "Deneme";
        return PlanName(info);
    }

    /// <summary>
    /// The first matching flag wins, so an enterprise plan that also sets IsPro reads "Kurumsal";
    /// null or no flag gives the free plan.
    /// </summary>
    private static string PlanName(LicenseInfo? info) => info switch
    {
        { IsEnterprise: true } => "Kurumsal",
        { IsPro: true } => "Pro",
        { IsTrial: true } => "Deneme",
        _ => "Ücretsiz Plan"
    };

    private void RefreshLicenseSettings()
    {
        var info = _featureGate.License;
        var f = _featureGate.Features;
        LicSettingsPlanName.Text = PlanName(info);
        LicSettingsPlanExpiry.Text = info switch
        {
            { AccountRequired: true } => "Deneme süren doldu; devam etmek için hesabını bağla.",
            { IsTrial: true, TrialEndsAtUtc: { } t } => $"Deneme bitişi: {t.ToLocalTime():dd.MM.yyyy} · hesap gerekmez",
            { IsPaid: true, ExpiresAtUtc: { } e } => $"Yenileme: {e.ToLocalTime():dd.MM.yyyy}",
            _ => "Süresiz"
        };
        LicDetailMeeting.Text = _featureGate.MaxMeetingParticipants.ToString();
        LicDetailDevices.Text = f.IsUnlimitedDevices ? "Sınırsız" : f.MaxDevices.ToString();
        var cap = _featureGate.VideoCap;
        LicDetailFps.Text = cap.MaxFps > 0 ? $"{cap.MaxFps} FPS" : "Sınırsız";
        // 0 means no height limit and 2160 is shown as 4K; any other value prints as pixels, for
        // example 1080 becomes "1080p".
        LicDetailRes.Text = cap.MaxHeight switch { 0 => "Orijinal", 2160 => "4K", var h => $"{h}p" };
        // Megabytes are shown as gigabytes with at most one decimal: 2048 gives 2 GB, 1536 gives
        // 1.5 GB.
        LicDetailTransfer.Text = f.IsUnlimitedTransfer ? "Sınırsız" : $"Dosya başına {f.MaxTransferMB / 1024.0:0.#} GB";
        LicDetailVideo.Text = f.VideoCall ? "Var" : "Pro'da";
        LicDetailMic.Text = f.AudioMicrophone ? "Var" : "Yok";
        LicDetailCommercial.Text = f.CommercialUse ? "Var" : "Yok";

        // The link state comes from the client, while the email comes from the license info held
        // by the gate.
        var linked = _licenseClient.HasAccount;
        LicAccountText.Text = !linked ? "Bu bilgisayar bir hesaba bağlı değil."
            : info.AccountEmail is { Length: > 0 } account ? $"Bağlı hesap: {account}" : "Bu bilgisayar bir hesaba bağlı.";
        LicAccountDot.Fill = linked ? FindBrush("SuccessBrush") : FindBrush("TextMutedBrush");
        LicLinkBtn.IsVisible = !linked;
        LicUnlinkBtn.IsVisible = linked;
        // The upgrade offer is hidden on paid plans.
        LicUpgradePanel.IsVisible = !info.IsPaid;
    }

    private void LicLink_Click(object? sender, RoutedEventArgs e) =>
        ShowAccountLinkWindow(trialEnded: _featureGate.AccountRequired);

    private void LicUpgrade_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execute hands the URI to the system's default handler, normally the browser.
            Process.Start(new ProcessStartInfo(_licenseClient.PricingUri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // If no handler can be started, the address is shown so the user can open it by hand.
            LicStatusText.Text = "Tarayıcı açılamadı: " + _licenseClient.PricingUri.AbsoluteUri;
            LicStatusText.IsVisible = true;
        }
    }

    private bool SpeakersRight => _settings.SpeakerIndicator == "right";
    private bool SpeakersOff => _settings.SpeakerIndicator == "off";
    /// <summary>
    /// Milliseconds since system start: monotonic, so it suits intervals but not wall-clock times.
    /// </summary>
    private static long NowMs { get => Environment.TickCount64; }
}
