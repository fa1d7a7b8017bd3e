using Avalonia;
using Avalonia.Collections;
using Concentus.Enums;
using Concentus.Structs;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using BelneTor.Client.Services;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;
using BelneTor.Core.Security;
using BelneTor.Core.Updates;
using BelneTor.Network;
using System.ComponentModel;
using System.Timers;
using Control = Avalonia.Controls.Control;
using Timer = System.Timers.Timer;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Avalonia.Threading;
using MessagePack;
using BelneTor.Capture;
using BelneTor.Input;
using System.Security.Cryptography;

namespace BelneTor.Client.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pages passed to NavigateTo; the test flow switches between Remote and Home.
    /// </summary>
    private enum PageType { Home, Remote, Devices, Recent, Files, Recorder, Stream, Settings, Help }

    // --------------------------------------------------------------- //
    //  TEST MODE                                                       //
    // --------------------------------------------------------------- //

    private async void TestModeBtn_Click(object? sender, RoutedEventArgs e)
    {
        if (!DeveloperTestMode) return;
        // Only one session may run at a time, because the test stores its session in
        // _viewerSession and would overwrite a live one.
        if (_testModeActive || _viewerSession != null || !_hostSessions.IsEmpty)
        {
            AddLog("Zaten aktif bir oturum var — önce bağlantıyı kesin");
            return;
        }
        // A port of 0 is treated as the listener not being ready yet, so there is nothing to
        // connect to.
        if (_listener.Port == 0)
        {
            AddLog("P2P dinleyici henüz hazır değil");
            return;
        }

        // The flag is set and the button disabled before the first await, so a second click during
        // the connect is rejected by the check above.
        _testModeActive = true;
        TestModeBtn.IsEnabled = false;
        AddLog("Test modu başlatılıyor (loopback)…");

        var testPeerId = "TEST00000";
        var sessionId = Guid.NewGuid().ToString("N");
        StreamConnection? stream = null;

        try
        {
            // TryIssue registers the session with full permissions and returns the key carried in
            // the join message. Failure throws into the catch, which revokes it.
            if (!_pendingApprovals.TryIssue(sessionId, testPeerId, FullPermissions, out var sessionKeyArray))
            {
                throw new InvalidOperationException("Oturum anahtarı oluşturulamadı");
            }

            // ConnectAsync receives the listener's certificate SHA-256 along with its port.
            stream = await PeerListener.ConnectAsync("127.0.0.1", _listener.Port, _listener.CertificateSha256);
            stream.Stats = _connectionStats;
            var joinPayload = MessagePackSerializer.Serialize(new SessionJoinMessage
            {
                DeviceId = testPeerId,
                SessionId = sessionId,
                DisplayName = DisplayNameSanitizer.Sanitize($"{_settings.DeviceName} (test)"),
                SessionKey = sessionKeyArray,
            }, MsgPackOptions);

            await stream.SendAsync(MessageType.SessionJoin, joinPayload);
            // The local copy of the key is wiped as soon as the join message is sent. Nothing
            // later in this method reads it.
            CryptographicOperations.ZeroMemory(sessionKeyArray);

            _viewerSession = new RemoteSession(stream, sessionId, testPeerId, FullPermissions, isHost: false);

            _sessionHistory.AddEntry(testPeerId, SessionDirection.Outgoing);

            // Handlers capture testSession rather than the field, so they still refer to this
            // session after _viewerSession is set to null.
            var testSession = _viewerSession;
            WireViewerWindow(testSession);
            _viewerSession.LatencyMeasured += rtt => _connectionStats.RecordLatency(rtt);
            _viewerSession.AudioReceived += data => PlayRemoteAudio(data, loopbackTest: true);
            WireFileTransferEvents(_viewerSession);
            var cameraDecoder = WireViewerCamera(testSession);
            WireRemoteMic(testSession, FormatDeviceId(testSession.PeerId));
            AddSpeaker(testSession, FormatDeviceId(testSession.PeerId), $"{_settings.DeviceName} (test)");
            // Closed may fire off the UI thread. The camera decoder, camera, audio and viewer
            // window are released before the state flags and status text are reset.
            testSession.Closed += () => Dispatcher.UIThread.Post(() =>
            {
                cameraDecoder.Dispose();
                StopCamera("Test modu sonlandı");
                StopRemoteAudio();
                TryCloseViewerWindow(testSession);
                _viewerSession = null;
                // A test session closed from the viewer window frees the button like Disconnect does.
                _testModeActive = false;
                TestModeBtn.IsEnabled = true;
                UpdateRemotePage();
                NavigateTo(PageType.Home);
                ReadyDot.Fill = FindBrush("SuccessBrush");
                ReadyText.Text = "Hazır";
                AddLog("Test modu sonlandı");
            });

            // The session starts only after every handler above is attached.
            _viewerSession.Start();
            ReadyDot.Fill = FindBrush("SuccessBrush");
            ReadyText.Text = "Test modu aktif (loopback)";
            _clipboardService.Start(this);
            StartSessionTimeoutTimer();
            StartStatsTimer();

            NavigateTo(PageType.Remote);
            UpdateRemotePage();
            AddLog("Test modu başlatıldı — tüm özellikler aktif");
        }
        catch (Exception ex)
        {
            // Cleanup revokes the issued key and drops the session. It disposes the stream only if
            // the connect got far enough to create it.
            _pendingApprovals.Revoke(sessionId);
            // The loopback link and any session on it are released, so later sessions can start.
            _viewerSession = null;
            if (stream != null) await stream.DisposeAsync();
            AddLog($"Test modu başlatılamadı: {ex.Message}");
            _testModeActive = false;
            TestModeBtn.IsEnabled = true;
        }
    }

    private async Task ToggleCameraAsync()
    {
        // The guard spans the awaits below, and the finally clears it on every exit path.
        if (_cameraBusy)
        {
            return;
        }
        _cameraBusy = true;
        try
        {
            // With a camera already running, the call acts as "off".
            if (_camera != null)
            {
                StopCamera("Kamera kapatıldı");
                return;
            }

            if (!_featureGate.CanUseVideoCall())
            {
                AddLog("Görüntülü konuşma (kamera) Pro planında. Planlar: vendor.example/fiyatlar");
                _viewerWindow?.ShowNotice("Görüntülü konuşma Pro planında · vendor.example/fiyatlar");
                return;
            }
            if (!HasAnySession())
            {
                AddLog("Kamera yalnızca bir oturum sırasında açılabilir");
                return;
            }

            // When ffmpeg isn't found, the user is asked to download it; a null result stops the
            // toggle.
            var ffmpeg = FfmpegRecorder.FindFfmpeg() ?? await AskDownloadFfmpegForCameraAsync();
            if (ffmpeg == null)
            {
                return;
            }
            if (!_cameraDevicesLoaded)
            {
                await LoadCameraDevicesAsync();
            }

            var index = CameraDeviceCombo.SelectedIndex;
            // SelectedIndex is -1 when nothing is chosen, and any value outside _cameraDevices is
            // rejected the same way.
            if (index < 0 || index >= _cameraDevices.Count)
            {
                AddLog("Kamera seçilmedi");
                return;
            }

            var device = _cameraDevices[index];
            // The session is checked again because the download and device loading above can take
            // long enough for it to end.
            if (!HasAnySession())
            {
                return;
            }

            var camera = new CameraCapture(ffmpeg, device);
            camera.FrameReady += OnLocalCameraFrame;
            // The instance comparison keeps a fault from a camera that was already stopped or
            // replaced from stopping the current one.
            camera.Faulted += message => Dispatcher.UIThread.Post(() =>
            {
                if (_camera == camera)
                {
                    StopCamera($"Kamera durdu: {message}");
                }
            });
            try
            {
                camera.Start();
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                camera.Dispose();
                AddLog($"Kamera başlatılamadı: {ex.Message}");
                return;
            }

            // _camera is assigned only after Start succeeds. A separate decoder then renders this
            // side's own frames.
            _camera = camera;
            _selfCameraDecoder = new CameraFrameDecoder(ShowSelfCameraFrame);
            UpdateCameraUi();
            AddLog($"Kamera açıldı: {device.DisplayName}");

            // Peers are told the camera is on only after local state and UI are updated.
            await BroadcastCameraStateAsync(true);
        }
        finally
        {
            _cameraBusy = false;
        }
    }

    private async void UpdateNowBtn_Click(object? sender, RoutedEventArgs e)
    {
        // Local copies keep the same offer and client in use even if the fields change during the
        // awaits.
        var offer = _updateOffer;
        var client = _updateClient;
        if (offer == null || client == null || _updateBusy)
        {
            return;
        }
        // The installer needs the running executable's path; without it the update is not
        // attempted.
        var appPath = Environment.ProcessPath;
        if (appPath == null)
        {
            return;
        }

        if (HasAnySession())
        {
            var confirmation = new ConfirmDialog(
                "Güncelleme",
                "BelneTor güncellenip yeniden açılacak; açık oturumlar kapanacak. Devam edilsin mi?",
                [new ConfirmChoice("cancel", "Vazgeç", false), new ConfirmChoice("update", "Güncelle", true)]);
            // Any result other than "update" cancels, including closing the dialog.
            if (await confirmation.ShowDialog<string>(this) != "update")
            {
                return;
            }
        }

        // The busy flag and disabled buttons prevent a second download from starting.
        _updateBusy = true;
        UpdateNowBtn.IsEnabled = false;
        UpdateLaterBtn.IsEnabled = false;
        UpdateProgress.Value = 0;
        UpdateProgress.IsVisible = true;
        UpdateDetail.Text = "İndiriliyor…";
        AddLog($"[Güncelleme] {offer.Version} indiriliyor");
        try
        {
            // Progress<double> created on the UI thread posts its callbacks to that context, so
            // the bar can be set directly.
            var progress = new Progress<double>(percent => UpdateProgress.Value = percent);
            // DownloadAsync returns the verified file. Download or verification failures surface
            // as one of the exception types filtered below.
            var verified = await client.DownloadAsync(offer, progress);
            UpdateDetail.Text = "Doğrulandı. BelneTor yeniden açılıyor…";
            AddLog($"[Güncelleme] {offer.Version} doğrulandı (SHA-256 {offer.Sha256[..12]}…); kuruluyor");
            // The installer is launched and the window closes. Any exception not in the filter
            // propagates after the finally runs.
            UpdateInstaller.Launch(verified, appPath);
            Close();
        }
        catch (Exception ex) when (ex is UpdateRejectedException or HttpRequestException
            or IOException or UnauthorizedAccessException or InvalidOperationException
            or System.ComponentModel.Win32Exception or TaskCanceledException)
        {
            UpdateDetail.Text = $"Güncelleme kurulamadı: {ex.Message}. Daha sonra yeniden denenecek.";
            AddLog($"[Güncelleme] Kurulamadı: {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            // Buttons are restored even on success, just before the window finishes closing.
            _updateBusy = false;
            UpdateNowBtn.IsEnabled = true;
            UpdateLaterBtn.IsEnabled = true;
            UpdateProgress.IsVisible = false;
        }
    }
}
