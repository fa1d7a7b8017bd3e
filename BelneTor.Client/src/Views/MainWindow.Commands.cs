/*
 * Command handlers of the main window: connecting to a remote device, downloading FFmpeg,
 * finishing a screen recording, ending a presentation relay and unlinking this computer from its
 * license. The click handlers disable their button while the awaited call runs and enable it again
 * afterwards. The connect handler checks the pending update, the trial state and the device cap,
 * in that order, before any signaling request, and writes each attempt to session history.
 * Stopping a recording copies the recording fields to locals and clears them, waits for the
 * encoder, then muxes or recovers the output. Ending a relay restores the presenter's screen, the
 * broadcast and input for all host sessions, then notifies every client.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BelneTor.Client.Services;
using BelneTor.Client.Services.Nat;
using BelneTor.Core;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;

namespace BelneTor.Client.Views;

public partial class MainWindow : Window
{
    // ===== CONNECT TO REMOTE =====
    private async void ConnectButton_Click(object? sender, RoutedEventArgs e)
    {
        // Normalizes the typed ID by trimming, upper-casing and dropping spaces and dashes, so "
        // abc-12 3" becomes "ABC123"; input that is empty after this sends nothing.
        var remoteId = (RemoteIdInput.Text ?? "").Trim().ToUpper().Replace(" ", "").Replace("-", "");
        if (string.IsNullOrEmpty(remoteId)) return;

        // Licensing gate: expired trial -> must link account; device cap enforced.
        if (UpdateBlocksSessions)
        {
            ConnectErrorText.Text = "Zorunlu bir güncelleme bekliyor: önce BelneTor'i güncelle (üstteki bant).";
            ConnectErrorText.IsVisible = true;
            UpdateBanner.IsVisible = true;
            return;
        }
        if (_featureGate.AccountRequired)
        {
            ConnectErrorText.Text = "Deneme süren doldu. Bağlanmak için bu bilgisayarı BelneTor hesabına bağla.";
            ConnectErrorText.IsVisible = true;
            ShowAccountLinkWindow(trialEnded: true);
            return;
        }
        // Counts the host sessions plus one while this machine is viewing a remote, so two host
        // sessions and an open viewer count as 3 against the device cap.
        var liveSessions = _hostSessions.Count + (_viewerSession != null ? 1 : 0);
        if (!_featureGate.CanAddDevice(liveSessions))
        {
            ConnectErrorText.Text = $"Cihaz sınırına ulaşıldı (en fazla {_featureGate.Features.MaxDevices}). Pro için belnetor.example/fiyatlar.";
            ConnectErrorText.IsVisible = true;
            AddLog($"Bağlantı engellendi: cihaz sınırı ({_featureGate.Features.MaxDevices})");
            return;
        }

        ConnectButton.IsEnabled = false;
        ConnectErrorText.IsVisible = false;
        AddLog($"Bağlantı isteği gönderiliyor: {remoteId}");

        try
        {
            // The target is stored before the request is awaited and is not cleared here when the
            // request is rejected or fails.
            _viewerTargetId = remoteId;
            // The unattended-access password is optional; an empty box sends none.
            var password = RemotePasswordInput.Text;
            // A password box that is null or empty passes null rather than an empty string.
            var response = await _signaling.RequestConnectAsync(remoteId, string.IsNullOrEmpty(password) ? null : password);

            if (response.Accepted)
            {
                // An accepted connection adds a history entry without completing it, while the
                // rejected and failed paths below add and complete one at once.
                _sessionHistory.AddEntry(remoteId, SessionDirection.Outgoing);
                _deviceManager.UpdateLastConnected(remoteId);
                AddLog($"Bağlantı kabul edildi. Oturum: {response.SessionId}");
                RefreshRecentPage();
                RefreshHomePage();
                NavigateTo(PageType.Remote);
            }
            else
            {
                _sessionHistory.AddEntry(remoteId, SessionDirection.Outgoing);
                _sessionHistory.CompleteEntry(remoteId, SessionResult.Rejected);
                AddLog($"Bağlantı reddedildi: {response.Reason}");
                RefreshRecentPage();
            }
        }
        catch (Exception ex)
        {
            _sessionHistory.AddEntry(remoteId, SessionDirection.Outgoing);
            _sessionHistory.CompleteEntry(remoteId, SessionResult.Failed);
            AddLog($"Bağlantı hatası: {ex.Message}");
            RefreshRecentPage();
        }
        finally
        {
            // Re-enables the button only if the trimmed raw text, including any spaces or dashes,
            // is at least as long as a device ID.
            ConnectButton.IsEnabled = (RemoteIdInput.Text ?? "").Trim().Length >= DeviceId.Length;
        }
    }

    // ===== FFMPEG DOWNLOAD =====
    private async void OnFfmpegDownload(object? sender, RoutedEventArgs e)
    {
        FfmpegDownloadBtn.IsEnabled = false;
        FfmpegStatusText.Foreground = FindBrush("TextMutedBrush");
        
        // The status callback posts each message to the UI thread before setting the text, so the
        // download may report progress from any thread.
        var result = await FfmpegRecorder.DownloadFfmpegAsync(status =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                FfmpegStatusText.Text = status;
            });
        });

        FfmpegDownloadBtn.IsEnabled = true;
        if (result != null)
        {
            FfmpegStatusText.Text = $"Hazır — {result}";
            FfmpegStatusText.Foreground = FindBrush("SuccessBrush");
            FfmpegDownloadBtn.Content = "Güncelle";
            AddLog("FFmpeg başarıyla indirildi");
        }
        else
        {
            // On failure only the colour changes, and the last status reported by the download
            // stays on screen.
            FfmpegStatusText.Foreground = FindBrush("WarningBrush");
        }
    }

    // ===== SCREEN RECORDING =====
    private async Task StopRecordingSessionAsync(ScreenRecordingSession session)
    {
        // The busy flag is raised and the session fields are cleared before the first await, so
        // the UI shows "processing" for the whole stop and mux.
        _recBusy = true;
        _recSession = null;
        _isRecording = false;
        _recUiTimer?.Stop();
        _recUiTimer = null;
        HideRecordingOverlay();
        RecPauseBtn.IsVisible = false;
        RecStartBtn.IsEnabled = false;
        RecStartText.Text = "Kayıt işleniyor…";
        RecStatusText.Text = "Kayıt işleniyor…";
        RecDot.Opacity = 1;
        RecPreviewStatus.Text = "İşleniyor";
        // The audio capture and both paths are copied into locals because the finally block below
        // nulls the fields.
        var audio = _recAudio;
        _recAudio = null;
        var intermediatePath = _recIntermediatePath!;
        var finalPath = _recFinalPath!;
        var usesFfmpeg = _recUsesFfmpeg;
        string? savedPath = null;
        try
        {
            // Waits for the encoder to finish; an encoder error in the stats is only logged, and
            // the file checks still run.
            var stats = await session.StopAsync();
            if (stats.Error != null)
                AddLog($"Kodlayıcı uyarısı: {ShortenForLog(stats.Error)}");

            // With FFmpeg, the encoder writes an intermediate file that is muxed into the final
            // file. Without it, the final file is written directly and only its existence is checked.
            if (usesFfmpeg && intermediatePath != null && finalPath != null && File.Exists(intermediatePath))
            {
                var audioFiles = new List<string>();
                if (audio?.SystemAudioPath is { } sys) audioFiles.Add(sys);
                if (audio?.MicrophonePath is { } mic) audioFiles.Add(mic);
                AddLog(audioFiles.Count > 0 ? "Ses ve video birleştiriliyor…" : "Video hazırlanıyor…");
                var (ok, detail) = await FfmpegRecorder.MuxAsync(
                    intermediatePath, audioFiles, finalPath, _settings.AudioBitrate, default);
                if (ok)
                {
                    savedPath = finalPath;
                    // The intermediate file is deleted only after a successful mux; on failure it
                    // is moved as the video-only result.
                    TryDeleteFile(intermediatePath);
                    if (audioFiles.Count > 0)
                        AddLog("Ses birleştirildi");
                }
                else
                {
                    // Fallback name in the same folder: "clip.mkv" becomes "clip_kurtarilan.mkv".
                    // The recording folder is used when finalPath has no directory.
                    var recoveredPath = Path.Combine(
                        Path.GetDirectoryName(finalPath) ?? _settings.RecordingPath,
                        $"{Path.GetFileNameWithoutExtension(finalPath)}_kurtarilan.mkv");
                    try
                    {
                        // Without overwrite, an existing recovered file makes the move throw an
                        // IOException; savedPath then stays null and the intermediate file is left
                        // in place.
                        File.Move(intermediatePath, recoveredPath, overwrite: false);
                        savedPath = recoveredPath;
                    }
                    catch (IOException)
                    {
                    }
                    AddLog($"Birleştirme başarısız: {ShortenForLog(detail)} — video sessiz olarak kaydedildi");
                }
            }
            else if (!usesFfmpeg && finalPath != null && File.Exists(finalPath))
            {
                savedPath = finalPath;
            }

            // Logs the frame count and duration even when no file was produced, showing the "file
            // could not be created" text instead of a path.
            AddLog($"Ekran kaydı tamamlandı: {stats.FramesWritten} kare, " +
                   $"{FormatDuration(stats.VideoDuration)} — {savedPath ?? "dosya oluşturulamadı"}");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            AddLog($"Kayıt sonlandırılırken hata: {ex.Message}");
        }
        finally
        {
            // Audio is disposed only here, after the mux has read its files.
            audio?.Dispose();
            _recIntermediatePath = null;
            _recFinalPath = null;
            _recPreviewBitmap = null;
            _recBusy = false;
            RecStartBtn.IsEnabled = true;
            RecStartIcon.Text = "\uE7C8";
            RecStartText.Text = "Kaydı Başlat";
            RecStatusPanel.IsVisible = false;
            RecStartBtn.Classes.Clear();
            RecStartBtn.Classes.Add("primary");
            // The recorder page is not refreshed when the window is closing after the recording.
            if (!_closingAfterRecording)
                RefreshRecorderPage();
        }
    }

    // ===== SUNUM MODU =====

    /// <summary>
    /// Sunum devrini bitirir: sunanın ters ekranını kapatır, görünüm penceresini
    /// kapatır, yayını röleden geri alır, girişleri yeniden açar ve herkese
    /// sunumun bittiğini bildirir.
    /// <paramref name="notifyPresenter"/> false ise sunana ayrıca bildirim gönderilmez.
    /// </summary>
    private async Task EndRelayAsync(string reason, bool notifyPresenter = true)
    {
        // End returns the presenter's ID, or null when no handover is active, which makes the
        // whole method a no-op.
        var presenterId = _handover.End();
        if (presenterId == null)
            return; // zaten devredilmiş değil

        // presenter stays null if that session has already gone. That skips both the re-add and
        // the Stop message.
        if (_hostSessions.TryGetValue(presenterId, out var presenter))
            presenter.ReverseScreen = false;

        var view = _presentationView;
        _presentationView = null;
        // The presentation view is detached from the field before it is closed.
        view?.CloseByCode();

        if (_broadcaster is { } broadcaster)
        {
            try
            {
                await broadcaster.EndRelayAsync();
                // The session is looked up again because the presenter may have disconnected while
                // EndRelayAsync was awaited; only a still-connected presenter is added back as a
                // broadcast client.
                if (presenter != null && _hostSessions.ContainsKey(presenterId))
                    broadcaster.AddClient(presenterId, presenter.Connection);
            }
            catch (InvalidOperationException ex)
            {
                // A failed restart is only logged; input and notifications below are still
                // restored.
                AddLog($"[Sunum] Ekran paylaşımı yeniden başlatılamadı: {ex.Message}");
            }
        }

        // Input is resumed for every host session, including the presenter.
        foreach (var session in _hostSessions.Values)
            session.InputSuspended = false;

        // A presenter that is still connected also gets the Changed message from the loop below.
        // Neither send is awaited.
        if (notifyPresenter && presenter != null)
            SendPresenterQuietlyAsync(presenter, new PresenterMessage { Action = PresenterAction.Stop });

        // Tüm client'ları sunum bitmiş hakkında bilgilendir: boş sunan, ev sahibi yeniden sunuyor demek.
        var endedToAll = new PresenterMessage { Action = PresenterAction.Changed, PresenterDeviceId = null };
        foreach (var session in _hostSessions.Values)
            SendPresenterQuietlyAsync(session, endedToAll);

        AddLog($"[Sunum] {reason}; herkes yine bu bilgisayarın ekranını görüyor");
        // Runs last, after handover, broadcast and input state have all been restored.
        UpdatePresenterUi();
    }

    // ===== LICENSING =====

    private async void OnLicenseUnlink(object? sender, RoutedEventArgs e)
    {
        LicUnlinkBtn.IsEnabled = false;
        try
        {
            // The returned license replaces the feature gate's license before the UI is updated;
            // an exception from the call is not caught here.
            var lic = await _licenseClient.UnlinkAsync(_localDeviceId);
            _featureGate.License = lic;
            UpdateLicenseUI(lic);
            LicStatusText.Text = "Bu bilgisayar hesaptan çıkarıldı.";
            LicStatusText.IsVisible = true;
            AddLog("Bu bilgisayar BelneTor hesabından çıkarıldı");
        }
        finally { LicUnlinkBtn.IsEnabled = true; RefreshLicenseSettings(); }
    }
}
