/*
 * Drives the recorder page of the main window: a live preview of the chosen monitor, and the start
 * and stop of a screen recording. The preview runs a background loop with its own capture and
 * hands at most one frame at a time to the UI thread. Before a recording opens its capture it
 * stops that loop and waits for it to end, and it restarts the loop when starting fails. A
 * recording sends frames to FFmpeg (with audio and filters) when FFmpeg is found, or else to the
 * AVI recorder, and every stop request shares one stop task. Control values are loaded from the
 * settings before change handlers are attached, and edits are written back to the settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BelneTor.Capture;
using BelneTor.Client.Services;
using BelneTor.Core;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Models;

namespace BelneTor.Client.Views;

public partial class MainWindow : Window
{
        /// <summary>
        /// Updates every pause-dependent indicator together, including the floating overlay when
        /// one exists; starting a recording calls it with false to reset the page.
        /// </summary>
        private void ApplyPauseState(bool paused)
        {
            RecPauseIcon.Text = paused ? "\uE768" : "\uE769"; // Play / Pause
            RecPauseText.Text = paused ? "Devam Et" : "Duraklat";
            ToolTip.SetTip(RecPauseBtn, paused ? "Kayda devam et" : "Duraklat");
            RecStatusText.Text = paused ? "Duraklatıldı" : "Kaydediliyor…";
            RecDot.Opacity = paused ? 0.35 : 1.0;
            RecPreviewStatus.Text = paused ? "Duraklatıldı" : "Kaydediliyor";
            _recOverlay?.SetPaused(paused);
        }

        // ── Live monitor preview ────────────────────────────────────────────────

        private void StartLivePreview()
        {
            // A non-null _previewCts marks a running preview, so a second call does nothing; no
            // preview starts while recording, because the recording holds its own capture.
            if (_previewCts != null || _isRecording) return;

            // SelectedIndex is -1 when nothing is selected, which falls back to the first monitor.
            int monIdx = RecMonitorCombo.SelectedIndex >= 0 ? RecMonitorCombo.SelectedIndex : 0;
            var capture = ScreenCaptureFactory.Create();
            try
            {
                // A false result disposes the capture and returns without logging, and the preview
                // panel is not shown.
                if (!capture.Initialize(monIdx))
                {
                    capture.Dispose();
                    return;
                }
            }
            catch (Exception ex)
            {
                capture.Dispose();
                AddLog("Önizleme başlatılamadı: " + ex.Message);
                return;
            }

            // The window target is read once here; the change handlers attached in
            // RefreshRecorderPage restart the preview, so a new window choice takes effect.
            WindowEnumerator.WindowInfo? targetWindow = null;
            if (RecSourceWindow.IsChecked == true &&
                RecWindowCombo.SelectedIndex >= 0 && RecWindowCombo.SelectedIndex < _windowList.Count)
                targetWindow = _windowList[RecWindowCombo.SelectedIndex];

            RecPreviewPanel.IsVisible = true;
            RecPreviewStatus.Text = "Canlı Önizleme";
            RecPreviewStatus.Foreground = FindBrush("TextMutedBrush");

            // This token source is both the running flag checked above and the cancel signal for
            // the loop; StopLivePreview cancels and disposes it.
            _previewCts = new CancellationTokenSource();
            var ct = _previewCts.Token;
            // The size and origin are copied into locals for the loop and for GetWindowRegion,
            // which turns screen coordinates into frame coordinates.
            int capW = capture.Width, capH = capture.Height;
            int originX = capture.OriginX, originY = capture.OriginY;

            _previewTask = Task.Run(async () =>
            {
                // Raw capture + cursor composite.
                var buffer = new byte[capW * capH * 4];
                // A second buffer keeps the raw frame intact, so a cursor drawn on one pass is not
                // left in the frame that a later pass redraws after a capture that returned false.
                var composed = new byte[buffer.Length];
                // Stays true after the first successful capture; until then nothing is shown.
                bool haveFrame = false;
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        // Waits up to 60 ms per call; with the 30 ms delay below, each pass takes
                        // at most about 90 ms.
                        bool captured = capture.TryCaptureRaw(TimeSpan.FromMilliseconds(60), buffer);
                        haveFrame |= captured;
                        // Read once per pass, so a change made on the UI thread takes effect on
                        // the next pass.
                        bool showCursor = _cursorInRecording;

                        // A frame is posted only when one exists, when there is something new (a
                        // fresh capture, or a cursor that may have moved), and when no earlier
                        // post is pending. CompareExchange flips _previewPending from 0 to 1
                        // atomically, so a slow UI thread makes the loop skip frames rather than
                        // queue them.
                        if (haveFrame && (captured || showCursor) &&
                            Interlocked.CompareExchange(ref _previewPending, 1, 0) == 0)
                        {
                            // Composing into the shared array is safe only because the pending
                            // flag is set: the UI thread has already copied the previous frame out
                            // and has reset the flag.
                            System.Buffer.BlockCopy(buffer, 0, composed, 0, buffer.Length);
                            if (showCursor) _cursorCompositor.Draw(composed, capW, capH, originX, originY);

                            byte[] display = composed;
                            int dw = capW, dh = capH;

                            // The window bounds are read again on every frame, so the preview
                            // follows a window that moves.
                            if (targetWindow != null)
                            {
                                var r = GetWindowRegion(targetWindow, capW, capH, originX, originY);
                                if (r.HasValue)
                                {
                                    // Cropping allocates a new array; without a window, display is
                                    // the reused composed array itself, which the pending flag
                                    // protects until UpdateRecPreview has copied it.
                                    display = CropBgraFrame(composed, capW, capH, r.Value.X, r.Value.Y, r.Value.Width, r.Value.Height);
                                    dw = r.Value.Width; dh = r.Value.Height;
                                }
                            }

                            // The finally block clears the flag even if the preview was cancelled
                            // or the update threw; otherwise the loop would never post again and
                            // the preview would freeze.
                            Dispatcher.UIThread.Post(() =>
                            {
                                try { if (!ct.IsCancellationRequested) UpdateRecPreview(display, dw, dh); }
                                finally { Volatile.Write(ref _previewPending, 0); }
                            });
                        }
                        // On cancel the delay throws OperationCanceledException, which is caught
                        // below. The capture is disposed only after the loop exits, and
                        // StopLivePreviewAsync waits for that.
                        await Task.Delay(30, ct);
                    }
                }
                catch (OperationCanceledException) { }
                finally { capture.Dispose(); }
            });
        }

        /// <summary>
        /// Copies a w by h rectangle of 4-byte pixels row by row. For example, with srcW 1920, x
        /// 100 and y 50, row 0 starts at byte (50 * 1920 + 100) * 4 = 384400. A row that would read
        /// past the end of src stays zero (black). The x + w ≤ srcW bound is not checked here;
        /// GetWindowRegion and GetCurrentCropRect keep it.
        /// </summary>
        private static byte[] CropBgraFrame(byte[] src, int srcW, int srcH, int x, int y, int w, int h)
        {
            var dst = new byte[w * h * 4];
            for (int row = 0; row < h; row++)
            {
                int srcOff = ((y + row) * srcW + x) * 4;
                int dstOff = row * w * 4;
                if (srcOff + w * 4 <= src.Length)
                    System.Buffer.BlockCopy(src, srcOff, dst, dstOff, w * 4);
            }
            return dst;
        }

        /// <summary>Pencere sınırını kaydedilen kare koordinatlarına çevirir.</summary>
        private static CaptureRect? GetWindowRegion(WindowEnumerator.WindowInfo window, int capW, int capH, int originX, int originY)
        {
            // The bounds come back in screen coordinates.
            var rect = WindowEnumerator.GetWindowBounds(window.Handle);
            // Screen coordinates are taken relative to the captured monitor's origin.
            // DWM sınırı monitör dışında kalabilir (gölge payı, çoklu monitör); kareyi aşmamalı.
            int x = Math.Max(0, rect.Left - originX);
            int y = Math.Max(0, rect.Top - originY);
            // The width is limited so that x + w never passes the right edge of the frame, for
            // example min(1300, 1920 - 80) = 1300.
            int w = Math.Min(rect.Width, capW - x);
            int h = Math.Min(rect.Height, capH - y);
            // A region smaller than 16 pixels in either direction gives null, and the preview then
            // shows the full frame.
            if (w < 16 || h < 16) return null;
            // Width and height are rounded down to even numbers, for example 1275 becomes 1274.
            return new CaptureRect(x, y, w & ~1, h & ~1);
        }

        /// <summary>
        /// Signals the loop and drops the token source without waiting, so the old capture may
        /// still be open when this returns; use StopLivePreviewAsync when the capture must be
        /// released first.
        /// </summary>
        private void StopLivePreview()
        {
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            _previewCts = null;
        }

        private async Task StopLivePreviewAsync()
        {
            // The task is taken and the field cleared before cancelling, so a preview started
            // later records its own task.
            var task = _previewTask;
            _previewTask = null;

            StopLivePreview();

            // Önizlemenin durmasını bekle; yakalayıcı bu süreçte kilitli olabilir.
            if (task != null)
                await Task.WhenAny(task, Task.Delay(2000));
        }

        // ── Recording ───────────────────────────────────────────────────────────

        private async Task HandleRecordingFaultAsync(ScreenRecordingSession session, string message)
        {
            // A fault from a session that is no longer current is ignored, so a late fault cannot
            // stop a newer recording.
            if (!ReferenceEquals(_recSession, session))
                return;

            AddLog("Kayıt hatası: " + ShortenForLog(message));
            // The window is restored and brought forward so the logged error is visible before the
            // stop runs.
            WindowState = WindowState.Normal;
            Activate();
            await StopStandaloneRecordingAsync();
        }

        /// <summary>
        /// DWM/compositor geçici kapalıyken yakalama açılışı düşebilir; birkaç deneme ile dayan.
        /// </summary>
        private async Task<IScreenCapture?> InitializeCaptureWithRetryAsync(int monitorIndex)
        {
            string? lastError = null;
            // Up to four attempts 250 ms apart, so about one second of waiting in total. Each
            // failed capture is disposed before the next attempt, and only the last error is
            // logged.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                var capture = ScreenCaptureFactory.Create();
                try
                {
                    if (capture.Initialize(monitorIndex))
                        return capture;
                    lastError = "ekran bulunamadı";
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                }

                capture.Dispose();
                await Task.Delay(250);
            }

            AddLog("Ekran yakalama başlatılamadı: " + ShortenForLog(lastError));
            return null;
        }

        /// <summary>
        /// Starts a recording of the chosen monitor (or the chosen window's part of it): FFmpeg to
        /// an intermediate file that is muxed with the audio tracks on stop, or, without FFmpeg,
        /// the AVI recorder straight to the final file.
        /// </summary>
        private async Task StartStandaloneRecordingAsync()
        {
            // The finally block clears _recBusy and enables the button again on every exit,
            // including the early returns.
            _recBusy = true;
            RecStartBtn.IsEnabled = false;
            try
            {
                // Saving first keeps the page's edits even if the start is cancelled or fails.
                SaveRecorderSettings();

                var ffmpeg = FfmpegRecorder.FindFfmpeg();
                if (ffmpeg == null)
                {
                    // After a download, FindFfmpeg runs again; if it still finds nothing, ffmpeg
                    // stays null and the AVI path is used. "avi" keeps ffmpeg null on purpose, and
                    // any other answer cancels.
                    switch (await AskFfmpegMissingAsync())
                    {
                        case "download":
                            if (!await DownloadFfmpegForRecordingAsync()) return;
                            ffmpeg = FfmpegRecorder.FindFfmpeg();
                            break;
                        case "avi":
                            break;
                        default:
                            return;
                    }
                }

                // The preview holds its own capture; it must let go before the recording opens one.
                await StopLivePreviewAsync();
                int monitorIndex = RecMonitorCombo.SelectedIndex >= 0 ? RecMonitorCombo.SelectedIndex : 0;
                // Failure restarts the preview that was stopped just above.
                var capture = await InitializeCaptureWithRetryAsync(monitorIndex);
                if (capture == null)
                {
                    StartLivePreview();
                    return;
                }

                WindowEnumerator.WindowInfo? targetWindow = null;
                if (RecSourceWindow.IsChecked == true &&
                    RecWindowCombo.SelectedIndex >= 0 && RecWindowCombo.SelectedIndex < _windowList.Count)
                    targetWindow = _windowList[RecWindowCombo.SelectedIndex];
                int capW = capture.Width, capH = capture.Height, originX = capture.OriginX, originY = capture.OriginY;
                // The region is a function and not a fixed value: each call reads the window's
                // current bounds against the same capture size and origin.
                Func<CaptureRect?>? region = targetWindow is { } w ? () => GetWindowRegion(w, capW, capH, originX, originY) : null;

                Directory.CreateDirectory(_settings.RecordingPath);
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The saved frame rate is kept within 1 to 240.
                var fps = Math.Clamp(_settings.RecordingFps, 1, 240);
                IVideoFrameSink sink;
                string sinkPath;
                bool usesFfmpeg = ffmpeg != null;
                if (usesFfmpeg)
                {
                    // The filters get the window region's height at start time, or the full
                    // capture height; for example, a 1280x720 window gives 720.
                    var filters = BuildFilterOptions(region?.Invoke()?.Height ?? capH);
                    // FFmpeg writes the video to a separate file ending in _video.mkv. The final
                    // name uses mkv only when the format setting is "mkv", and mp4 otherwise.
                    sinkPath = Path.Combine(_settings.RecordingPath, $"BelneTor_{stamp}_video.mkv");
                    _recFinalPath = Path.Combine(_settings.RecordingPath,
                        $"BelneTor_{stamp}.{(_settings.RecordingFormat == "mkv" ? "mkv" : "mp4")}");
                    sink = new FfmpegRecorder(ffmpeg!, filters, _settings.VideoCodec, _settings.VideoBitrate, _settings.RecordingQuality);
                }
                else
                {
                    // Without FFmpeg the AVI file is both the sink file and the final file.
                    sinkPath = Path.Combine(_settings.RecordingPath, $"BelneTor_{stamp}.avi");
                    _recFinalPath = sinkPath;
                    sink = new SessionRecorder();
                }

                // Audio needs FFmpeg to be muxed in, so the AVI path records none.
                RecordingAudioCapture? audio = null;
                // Audio is only captured on the FFmpeg path. Start returns a list of problems,
                // which are logged while the recording still goes ahead.
                if (usesFfmpeg && (_settings.RecordSystemAudio || _settings.RecordMicrophone))
                {
                    audio = new RecordingAudioCapture();
                    foreach (var problem in audio.Start(_settings.RecordingPath, _settings.RecordSystemAudio,
                                 _settings.RecordMicrophone, _settings.MicrophoneDeviceIndex))
                        AddLog(problem);
                }

                // The cursor compositor is passed only when cursor recording is on; it is the same
                // instance the preview uses.
                var session = new ScreenRecordingSession(capture, sink, fps,
                    _settings.RecordCursor ? _cursorCompositor : null, region, audio);
                // Start is called through the concrete sink type, and any other sink counts as a
                // failed start. The session supplies the output size, which can be the window
                // region.
                bool started = sink switch
                {
                    FfmpegRecorder f => f.Start(sinkPath, session.Width, session.Height, fps),
                    SessionRecorder r => r.Start(sinkPath, session.Width, session.Height, fps),
                    _ => false,
                };
                // The session was never started, so the audio and capture are released here, the
                // final path is cleared and the preview is brought back.
                if (!started)
                {
                    AddLog("Kayıt başlatılamadı: " + ShortenForLog(sink.LastError));
                    audio?.Dispose();
                    capture.Dispose();
                    _recFinalPath = null;
                    StartLivePreview();
                    return;
                }

                session.Preview += OnRecPreview;
                session.Backpressure += OnRecBackpressure;
                // The fault is handled on the UI thread. Passing the session lets the handler drop
                // faults from an older session.
                session.Faulted += message => Dispatcher.UIThread.Post(() => _ = HandleRecordingFaultAsync(session, message));
                // The fields are set before session.Start so that the events, the timer and the
                // stop path find the session.
                _recSession = session;
                _recAudio = audio;
                _recIntermediatePath = usesFfmpeg ? sinkPath : null;
                _recUsesFfmpeg = usesFfmpeg;
                _isRecording = true;
                session.Start();

                // A one-second timer refreshes the elapsed time, frame count and file size.
                _recUiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _recUiTimer.Tick += RecUiTimer_Tick;
                _recUiTimer.Start();
                ShowRecordingOverlay();

                RecStartBtn.Classes.Clear();
                RecStartBtn.Classes.Add("danger");
                RecStartIcon.Text = "\uE71A";
                RecStartText.Text = "Kaydı Durdur";
                RecPauseBtn.IsVisible = true;
                RecStatusPanel.IsVisible = true;
                RecTimeText.Text = FormatDuration(TimeSpan.Zero);
                ApplyPauseState(false);
                AddLog($"Ekran kaydı başladı: {session.Width}x{session.Height}, {fps} FPS" +
                       (usesFfmpeg ? "" : " (AVI, FFmpeg yok)"));
            }
            finally
            {
                _recBusy = false;
                RecStartBtn.IsEnabled = true;
            }
        }

        /// <summary>Stops the running recording, or waits for a stop that is already under way.</summary>
        private async Task StopStandaloneRecordingAsync()
        {
            // A stop requested by the button, the overlay or a fault while another stop is still
            // running awaits that same task. A finished task is not reused, so the call goes on
            // only if _recSession is set.
            if (_recStopTask is { IsCompleted: false } running)
            {
                await running;
                return;
            }
            if (_recSession is not { } session) return;
            _recStopTask = StopRecordingSessionAsync(session);
            await _recStopTask;
        }

        private void ShowRecordingOverlay()
        {
            // Any earlier overlay is closed first, so at most one overlay exists.
            HideRecordingOverlay();
            var overlay = new RecordingOverlayWindow();
            overlay.PauseClicked += ToggleRecordingPause;
            overlay.StopClicked += () => _ = StopStandaloneRecordingAsync();
            _recOverlay = overlay;
            overlay.Show();
        }

        private void HideRecordingOverlay()
        {
            _recOverlay?.Close();
            _recOverlay = null;
        }

        /// <summary>
        /// Fills the recorder page from the settings and the machine (monitors, windows,
        /// microphones), wires its controls once, and restarts the live preview when not recording.
        /// </summary>
        private void RefreshRecorderPage()
        {
            RecCropTop.Text = _settings.CropTop.ToString();
            RecCropBottom.Text = _settings.CropBottom.ToString();
            RecCropLeft.Text = _settings.CropLeft.ToString();
            RecCropRight.Text = _settings.CropRight.ToString();
            SelectComboByTag(RecAspectCombo, _settings.RecordingAspectRatio);
            RecOverlayText.Text = _settings.OverlayText;
            SelectComboByTag(RecOverlayPosCombo, _settings.OverlayPosition);
            RecOverlayFontSize.Text = _settings.OverlayFontSize.ToString();
            RecOverlayLogoSize.Text = _settings.OverlayLogoSize.ToString();
            _overlayLogoPath = _settings.OverlayLogoPath ?? "";
            RecSystemAudioCheck.IsChecked = _settings.RecordSystemAudio;
            RecMicrophoneCheck.IsChecked = _settings.RecordMicrophone;
            RecCursorCheck.IsChecked = _settings.RecordCursor;
            // The saved scale is clamped to the slider's range of 0.5 to 4.0.
            RecCursorScaleSlider.Value = Math.Clamp(_settings.CursorScale, 0.5, 4.0);
            RecCursorRingsCheck.IsChecked = _settings.CursorRingsOnCtrl;
            // This syncs the compositor and the preview's cursor flag with the loaded values
            // without saving them again.
            ApplyCursorOptions();

            var mics = RecordingAudioCapture.GetMicrophoneDevices();
            RecMicDeviceCombo.Items.Clear();
            foreach (var (_, name) in mics) RecMicDeviceCombo.Items.Add(name);
            // The saved index is a position in the device list, clamped to the last device; for
            // example, a saved 3 with two devices selects 1.
            RecMicDeviceCombo.SelectedIndex = mics.Count == 0 ? -1 : Math.Min(_settings.MicrophoneDeviceIndex, mics.Count - 1);

            var monitors = ScreenCaptureFactory.GetMonitors();
            // The current monitor selection is kept across refreshes and clamped to the new list;
            // -1 on the first refresh becomes 0.
            var monitorIndex = RecMonitorCombo.SelectedIndex;
            RecMonitorCombo.Items.Clear();
            foreach (var m in monitors) RecMonitorCombo.Items.Add($"{m.Name} ({m.Width}x{m.Height})");
            RecMonitorCombo.SelectedIndex = monitors.Count == 0 ? -1 : Math.Clamp(monitorIndex, 0, monitors.Count - 1);

            _windowList = WindowEnumerator.GetVisibleWindows();
            RecWindowCombo.Items.Clear();
            foreach (var w in _windowList) RecWindowCombo.Items.Add(w.ToString());
            // The window choice goes back to the first window on every refresh.
            if (_windowList.Count > 0) RecWindowCombo.SelectedIndex = 0;

            PopulateRecorderVideoOptions();

            // Wired after the values are loaded, so loading them does not save them back.
            if (!_recControlsWired)
            {
                _recControlsWired = true;
                RecCursorCheck.IsCheckedChanged += RecCursorOption_Changed;
                RecCursorRingsCheck.IsCheckedChanged += RecCursorOption_Changed;
                RecCursorScaleSlider.ValueChanged += (s, e) => RecCursorOption_Changed(s, e);
                // A monitor change also rebuilds the FPS and resolution lists, because they depend
                // on the monitor's size and refresh rate.
                RecMonitorCombo.SelectionChanged += (_, _) => { if (!_isRecording) { StopLivePreview(); StartLivePreview(); PopulateRecorderVideoOptions(); } };
                RecWindowCombo.SelectionChanged += (_, _) => { if (!_isRecording) { StopLivePreview(); StartLivePreview(); } };
                RecSourceWindow.IsCheckedChanged += (_, _) => { if (!_isRecording) { StopLivePreview(); StartLivePreview(); } };
            }

            bool recording = _isRecording;
            RecPauseBtn.IsVisible = recording;
            RecStatusPanel.IsVisible = recording;
            // Restarting picks up the selections just loaded.
            if (!recording)
            {
                StopLivePreview();
                StartLivePreview();
            }
        }

        /// <summary>FFmpeg and capture errors in one short line: the first non-empty line, capped.</summary>
        private static string ShortenForLog(string? text)
        {
            // Null or whitespace gives "?". Splitting on '\n' with TrimEntries also removes a
            // trailing '\r'; for example, "\n  Error opening\nmore" gives "Error opening". Lines
            // longer than 200 characters are cut and end with an ellipsis.
            if (string.IsNullOrWhiteSpace(text)) return "?";
            var line = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault(l => l.Length > 0) ?? "?";
            return line.Length <= 200 ? line : line[..200] + "…";
        }

        private static void TryDeleteFile(string path)
        {
            // Only IO and access errors are swallowed; any other exception propagates.
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>A crop box's value: empty or invalid text gives 0, negative values are clamped.</summary>
        private static int ParseCrop(string? text) => ParseNonNegativeInt(text);

        /// <summary>
        /// Used when saving the settings; it parses the same way as ParseCrop.
        /// </summary>
        private static int ParseCropInt(string? text) => ParseNonNegativeInt(text);

        // ── FFmpeg status dialog ────────────────────────────────────────────────

        /// <summary>FFmpeg bulunamadığında kullanıcıya açık bir seçim sorar: indir / AVI / iptal.</summary>
        private async Task<string> AskFfmpegMissingAsync()
        {
            // The choice keys "cancel", "avi" and "download" are the values matched by the switch
            // in StartStandaloneRecordingAsync; any result that matches none of them cancels the
            // start.
            var dialog = new ConfirmDialog(
                "FFmpeg gerekli",
                "MP4/MKV kaydı, ses ve logo/yazı ekleme için FFmpeg gerekiyor. Yaklaşık 200 MB, bir kez GitHub (BtbN/FFmpeg-Builds) üzerinden indirilir ve SHA-256 ile doğrulanır.\n\nİndirmezseniz kayıt AVI olarak alınır; ses ve logo/yazı eklenmez.",
                new ConfirmChoice[]
                {
                    new ConfirmChoice("cancel", "İptal", false),
                    new ConfirmChoice("avi", "AVI ile kaydet", false),
                    new ConfirmChoice("download", "İndir", true),
                });
            return await dialog.ShowDialog<string>(this);
        }

        /// <summary>MP4/MKV kaydı FFmpeg'e (ses, logo/yazı) ihtiyaç duyunca, durum panelini göstererek indirir.</summary>
        private async Task<bool> DownloadFfmpegForRecordingAsync()
        {
            RecStatusPanel.IsVisible = true;
            RecStatusText.Text = "FFmpeg indiriliyor…";

            // The progress callback stores the latest status on the UI thread; if the download
            // fails, that status is logged as the reason.
            string lastStatus = "";
            string? result = await FfmpegRecorder.DownloadFfmpegAsync(status =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    lastStatus = status;
                    RecStatusText.Text = status;
                    RecStartText.Text = status;
                });
            });

            // Restores the button text that the progress callback overwrote.
            RecStartText.Text = "Kaydı Başlat";

            // A null result means failure, and the status panel stays visible with the last
            // status.
            if (result == null)
            {
                AddLog(string.IsNullOrEmpty(lastStatus) ? "FFmpeg indirilemedi" : lastStatus);
                return false;
            }

            RecStatusPanel.IsVisible = false;
            AddLog("FFmpeg indirildi ve doğrulandı");
            return true;
        }

        private RecordingFilterOptions BuildFilterOptions(int sourceHeight)
        {
            string aspect = (RecAspectCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "original";
            string pos = (RecOverlayPosCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "bottom-right";

            // Invalid text or a value below 8 gives 24, and values are capped at 300; "500" gives
            // 300 and "5" gives 24. The logo size works the same way with a range of 16 to 1024
            // and a default of 80.
            int fontSize = int.TryParse(RecOverlayFontSize.Text, out int fs) && fs >= 8 ? Math.Min(fs, 300) : 24;
            int logoSize = int.TryParse(RecOverlayLogoSize.Text, out int ls) && ls >= 16 ? Math.Min(ls, 1024) : 80;

            // A logo that is missing, of the wrong type, too large or undecodable is left out, and
            // the recording starts without it.
            string logoPath = IsUsableLogo(_overlayLogoPath) ? _overlayLogoPath : "";
            var (logoW, logoH) = logoPath.Length > 0 ? GetImagePixelSize(logoPath) : (0, 0);
            if (_overlayLogoPath.Length > 0 && (logoPath.Length == 0 || logoW == 0))
                AddLog("Logo okunamadı, kayıt logosuz başlatılıyor");

            // Crops are taken off the source height before the plan cap is applied; for example,
            // 1080 with 40 top and 40 bottom gives 1000. If the crops use up the whole height, the
            // full height is used instead.
            int effectiveSourceHeight = sourceHeight - ParseCrop(RecCropTop.Text) - ParseCrop(RecCropBottom.Text);
            VideoQualityCap cap = _featureGate.VideoCap;
            // The plan cap may lower the requested height; a lowered value is logged.
            int targetHeight = cap.ClampHeight(_settings.RecordingResolution, effectiveSourceHeight > 0 ? effectiveSourceHeight : sourceHeight);
            if (targetHeight != _settings.RecordingResolution)
                AddLog($"Plan sınırı: kayıt {targetHeight}p olarak yapılıyor. Pro ile 4K.");

            return new RecordingFilterOptions
            {
                CropTop    = ParseCrop(RecCropTop.Text),
                CropBottom = ParseCrop(RecCropBottom.Text),
                CropLeft   = ParseCrop(RecCropLeft.Text),
                CropRight  = ParseCrop(RecCropRight.Text),
                AspectRatio         = aspect,
                OverlayText         = SanitizeOverlayText(RecOverlayText.Text),
                OverlayLogoPath     = logoW > 0 ? logoPath : "",
                OverlayLogoSourceWidth = logoW,
                OverlayLogoSourceHeight = logoH,
                OverlayPosition     = pos,
                OverlayFontSize     = fontSize,
                OverlayLogoSize     = logoSize,
                TargetHeight        = targetHeight,
            };
        }

        /// <summary>FFmpeg drawtext hassas: tek satıra indirir ve uzun metni sınırlar.</summary>
        private static string SanitizeOverlayText(string? text)
        {
            // Line endings become spaces, the ends are trimmed and the text is cut at
            // MaxOverlayTextLength, so the overlay is always a single line.
            var value = (text ?? "").ReplaceLineEndings(" ").Trim();
            return value.Length <= MaxOverlayTextLength ? value : value[..MaxOverlayTextLength];
        }

        private async void RecLogoBrowse_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Each allowed extension is turned into a pattern by adding a leading "*".
            var result = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Logo Seçin",
                AllowMultiple = false,
                FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Görsel") { Patterns = AllowedLogoExtensions.Select(x => "*" + x).ToArray() }],
            });
            // A cancelled picker returns an empty list, which leaves the logo unchanged.
            if (result.Count == 0) return;
            var path = result[0].Path.LocalPath;
            // These are the same checks applied when a recording starts; a rejected file leaves
            // the previous logo in place.
            if (!IsUsableLogo(path) || GetImagePixelSize(path) is not { W: > 0 })
            {
                AddLog("Logo okunamadı");
                return;
            }
            _overlayLogoPath = path;
            SaveRecorderSettings();
            AddLog($"Kayıt logosu: {Path.GetFileName(path)}");
        }

        private void RecLogoClear_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _overlayLogoPath = "";
            SaveRecorderSettings();
        }

        /// <summary>Logo olarak ffmpeg'e verilebilir mi (var, okuyabildiğimiz ve güvenli boyutta).</summary>
        private static bool IsUsableLogo(string? path)
        {
            // A logo is usable only if the file exists, its lower-cased extension is in the
            // allowed set and its size is at most MaxLogoBytes.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (!AllowedLogoExtensions.Contains(ext)) return false;
            return new FileInfo(path).Length <= MaxLogoBytes;
        }

        /// <summary>Görselin piksel boyutu; önizleme için yüklenmiş logo varsa ondan, yoksa dosyayı açarak okur.</summary>
        private (int W, int H) GetImagePixelSize(string path)
        {
            // The bitmap already loaded for the preview is reused when its path matches. Otherwise
            // the file is decoded, and any failure gives (0, 0), which callers treat as
            // unreadable.
            if (_previewLogoBitmap != null && _previewLogoLoadedPath == path)
                return (_previewLogoBitmap.PixelSize.Width, _previewLogoBitmap.PixelSize.Height);
            try
            {
                using var bmp = new Bitmap(path);
                return (bmp.PixelSize.Width, bmp.PixelSize.Height);
            }
            catch (Exception)
            {
                return (0, 0);
            }
        }

        private void SaveRecorderSettings()
        {
            // Crop values are stored as non-negative integers, with invalid text giving 0.
            _settings.CropTop    = ParseCropInt(RecCropTop.Text);
            _settings.CropBottom = ParseCropInt(RecCropBottom.Text);
            _settings.CropLeft   = ParseCropInt(RecCropLeft.Text);
            _settings.CropRight  = ParseCropInt(RecCropRight.Text);
            _settings.RecordingAspectRatio = (RecAspectCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "original";
            _settings.OverlayText = SanitizeOverlayText(RecOverlayText.Text);
            _settings.OverlayLogoPath = _overlayLogoPath;
            _settings.OverlayPosition = (RecOverlayPosCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "bottom-right";
            // Font and logo sizes are stored only when they are valid, so invalid text keeps the
            // previously saved value, while BuildFilterOptions falls back to 24 and 80 instead.
            if (int.TryParse(RecOverlayFontSize.Text, out int fs) && fs >= 8) _settings.OverlayFontSize = Math.Min(fs, 300);
            if (int.TryParse(RecOverlayLogoSize.Text, out int ls) && ls >= 16) _settings.OverlayLogoSize = Math.Min(ls, 1024);
            _settings.RecordSystemAudio = RecSystemAudioCheck.IsChecked == true;
            _settings.RecordMicrophone  = RecMicrophoneCheck.IsChecked == true;
            // No selection (-1) is stored as device 0.
            _settings.MicrophoneDeviceIndex = Math.Max(0, RecMicDeviceCombo.SelectedIndex);
            // This also calls _settings.Save, which writes everything assigned above as well.
            SaveCursorSettings();
        }

        private void PopulateRecorderVideoOptions()
        {
            var monitors = ScreenCaptureFactory.GetMonitors();
            // An out-of-range selection falls back to the first monitor, and with no monitors a
            // 1920x1080 source is assumed.
            int monitorIndex = RecMonitorCombo.SelectedIndex >= 0 && RecMonitorCombo.SelectedIndex < monitors.Count
                ? RecMonitorCombo.SelectedIndex
                : 0;
            BelneTor.Core.Abstractions.MonitorInfo? monitor = monitors.Count > 0 ? monitors[monitorIndex] : null;
            int sourceW = monitor?.Width ?? 1920;
            int sourceH = monitor?.Height ?? 1080;

            // While this flag is set, the FPS and resolution change handlers return early, so
            // clearing and refilling the lists does not overwrite the saved choices.
            _videoOptionsLoading = true;
            try
            {
                VideoQualityCap cap = _featureGate.VideoCap;
                // A MaxHeight of 0 adds no suffix. For example, with a 1080 cap, a 2160-high
                // output gets " · Pro".
                string Pro(int outputHeight) => cap.MaxHeight > 0 && outputHeight > cap.MaxHeight ? " · Pro" : "";

                PopulateFpsCombo(RecFpsCombo, monitor?.RefreshRate ?? 0, _settings.RecordingFps, cap.MaxFps);

                RecResolutionCombo.Items!.Clear();
                // A target of 0 stands for the original size, matching the "0" tag that the
                // resolution handler stores.
                var original = FfmpegRecorder.ComputeOutputSize(sourceW, sourceH, 0, _settings.VideoCodec);
                RecResolutionCombo.Items.Add(new ComboBoxItem
                {
                    Content = $"Orijinal ({original.Width}×{original.Height})" + (original.CodecLimited ? " · H.264 sınırı" : "") +
                        Pro(original.Height),
                    Tag = "0",
                });

                foreach (int resolution in ResolutionTargets)
                {
                    // A target equal to the source height is skipped, because the original entry
                    // already covers it.
                    if (resolution == sourceH) continue;
                    var output = FfmpegRecorder.ComputeOutputSize(sourceW, sourceH, resolution, _settings.VideoCodec);
                    string label = resolution == 2160 ? "4K · 2160p" : $"{resolution}p";
                    RecResolutionCombo.Items.Add(new ComboBoxItem
                    {
                        Content = $"{label} ({output.Width}×{output.Height})" + (output.CodecLimited ? " · H.264 sınırı" : "") +
                            Pro(output.Height),
                        Tag = resolution.ToString(),
                    });
                }

                SelectComboByTag(RecResolutionCombo, _settings.RecordingResolution.ToString());
            }
            finally
            {
                _videoOptionsLoading = false;
            }
            UpdatePerformanceHint();
        }

        private void RecFpsCombo_Changed(object? sender, SelectionChangedEventArgs e)
        {
            if (_videoOptionsLoading) return;
            // Only a numeric tag is saved, clamped to 1 to 240, and it is written to disk straight
            // away.
            if (RecFpsCombo.SelectedItem is ComboBoxItem item && item.Tag is string value && int.TryParse(value, out int fps))
            {
                _settings.RecordingFps = Math.Clamp(fps, 1, 240);
                _settings.Save();
            }
            UpdatePerformanceHint();
        }

        private void RecResolutionCombo_Changed(object? sender, SelectionChangedEventArgs e)
        {
            if (_videoOptionsLoading) return;
            if (RecResolutionCombo.SelectedItem is ComboBoxItem item && item.Tag is string value && int.TryParse(value, out int resolution))
            {
                // The stored resolution is kept within 0 (original) to 4320.
                _settings.RecordingResolution = Math.Clamp(resolution, 0, 4320);
                _settings.Save();
            }
            UpdatePerformanceHint();
        }

        private void UpdatePerformanceHint()
        {
            // The hint appears when the codec name does not end in "_nvenc" and either the frame
            // rate is 60 or more or the resolution is 2160 or more.
            bool highLoad = !_settings.VideoCodec.EndsWith("_nvenc", StringComparison.Ordinal) &&
                            (_settings.RecordingFps >= 60 || _settings.RecordingResolution >= 2160);
            RecPerformanceHint.IsVisible = highLoad;

            VideoQualityCap cap = _featureGate.VideoCap;
            // The plan-limit text is shown only when the cap is limited.
            RecPlanLimitText.IsVisible = cap.IsLimited;
            RecPlanLimitText.Text = "Bu planda kayıt en fazla " + cap.Describe() + "; daha yüksek seçimler kayıtta bu sınıra düşürülür. Pro ile 4K 60 FPS.";
        }

        private void RecCursorOption_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            ApplyCursorOptions();
            SaveCursorSettings();
        }

        private void ApplyCursorOptions()
        {
            bool on = RecCursorCheck.IsChecked == true;
            // The preview loop reads this flag on each pass. The compositor settings below are
            // shared by the preview and by a recording that was given the compositor.
            _cursorInRecording = on;
            RecCursorOptions.IsEnabled = on;
            RecCursorOptions.Opacity = on ? 1.0 : 0.5;
            double scale = RecCursorScaleSlider.Value;
            _cursorCompositor.Scale = scale;
            _cursorCompositor.RingsOnCtrl = RecCursorRingsCheck.IsChecked == true;
            // The "0.0#" format shows 1.25 as "1.25" and 2 as "2.0".
            RecCursorScaleText.Text = $"{scale:0.0#}×";
        }

        private void SaveCursorSettings()
        {
            _settings.RecordCursor = RecCursorCheck.IsChecked == true;
            _settings.CursorScale = Math.Clamp(RecCursorScaleSlider.Value, 0.5, 4.0);
            _settings.CursorRingsOnCtrl = RecCursorRingsCheck.IsChecked == true;
            _settings.Save();
        }

        private void RecUiTimer_Tick(object? sender, EventArgs e)
        {
            // The session is read into a local; ticks that arrive after it has been cleared do
            // nothing.
            var session = _recSession;
            if (session == null) return;

            var elapsedNow = session.Elapsed;

            string stamp = FormatDuration(elapsedNow);
            RecTimeText.Text = stamp;
            RecFrameText.Text = $"{session.FramesWritten} kare";

            string? currentPath = session.SinkPath;
            if (currentPath != null && File.Exists(currentPath))
            {
                long size = new FileInfo(currentPath).Length;
                // Files larger than 1 MB are shown in MB, so 5,242,880 bytes reads "5.0 MB";
                // exactly 1,048,576 bytes still reads "1024 KB".
                RecSizeText.Text = size > 1048576 ? $"{size / 1048576.0:F1} MB" : $"{size / 1024.0:F0} KB";
            }
            _recOverlay?.UpdateTime(stamp);
        }

        /// <summary>
        /// 3725 seconds gives "1:02:05", and 125 seconds gives "02:05".
        /// </summary>
        private static string FormatDuration(TimeSpan t) =>
            t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}" : $"{(int)t.TotalMinutes:D2}:{t.Seconds:D2}";

        private void UpdateRecPreview(byte[] bgraData, int width, int height)
        {
            // Kırpma uygulandıysa canlı önizlemede de uygula
            var (cx, cy, cw, ch) = GetCurrentCropRect(width, height);
            // Cropping runs only when the rectangle differs from the full frame, which avoids a
            // copy in the common case.
            if (cw > 0 && ch > 0 && (cx > 0 || cy > 0 || cw != width || ch != height))
            {
                bgraData = CropBgraFrame(bgraData, width, height, cx, cy, cw, ch);
                width = cw; height = ch;
            }

            // The bitmap is recreated only when the frame size changes, so steady frames reuse it.
            if (_recPreviewBitmap == null ||
                _recPreviewBitmap.PixelSize.Width != width ||
                _recPreviewBitmap.PixelSize.Height != height)
            {
                _recPreviewBitmap = new WriteableBitmap(
                    new PixelSize(width, height),
                    new Vector(96, 96),
                    Avalonia.Platform.PixelFormat.Bgra8888,
                    Avalonia.Platform.AlphaFormat.Opaque);
                RecPreviewImage.Source = _recPreviewBitmap;
            }

            using var fb = _recPreviewBitmap.Lock();
            // The copy is limited to the bitmap's byte count, so a larger array cannot overrun the
            // locked buffer.
            System.Runtime.InteropServices.Marshal.Copy(bgraData, 0, fb.Address, Math.Min(bgraData.Length, width * height * 4));
            RecPreviewImage.InvalidateVisual();
        }

        /// <summary>
        /// Canlı önizlemede gösterilecek dikdörtgeni döndürür → (x, y, w, h).
        /// Kırpma değerleri ve oran seçimi birlikte dikkate alınır.
        /// </summary>
        private (int x, int y, int w, int h) GetCurrentCropRect(int frameW, int frameH)
        {
            // Invalid text parses as 0, and negative values are clamped to 0 on the next line.
            int.TryParse(RecCropTop.Text, out int cTop);
            int.TryParse(RecCropBottom.Text, out int cBottom);
            int.TryParse(RecCropLeft.Text, out int cLeft);
            int.TryParse(RecCropRight.Text, out int cRight);
            cTop = Math.Max(0, cTop); cBottom = Math.Max(0, cBottom); cLeft = Math.Max(0, cLeft); cRight = Math.Max(0, cRight);

            int x = cLeft;
            int y = cTop;
            int w = frameW - cLeft - cRight;
            int h = frameH - cTop - cBottom;
            // Crops that leave no width or height give the full frame back.
            if (w <= 0 || h <= 0) return (0, 0, frameW, frameH);

            string aspect = "original";
            if (RecAspectCombo.SelectedItem is ComboBoxItem item && item.Tag is string tag) aspect = tag;
            if (aspect != "original")
            {
                // An unknown tag maps to (0, 0), which leaves the rectangle unchanged.
                var (arW, arH) = aspect switch
                {
                    "16:9" => (16, 9),
                    "1:1" => (1, 1),
                    "4:5" => (4, 5),
                    "9:16" => (9, 16),
                    "4:3" => (4, 3),
                    _ => (0, 0),
                };
                if (arW > 0 && arH > 0)
                {
                    double ratio = (double)arW / arH;
                    double cur = (double)w / h;
                    int nw, nh;
                    // For example, 1920x1080 at 9:16 (ratio 0.5625) is wider than the ratio, so nh
                    // = 1080 and nw = (int)607.5 = 607, rounded down to an even 606; the box is
                    // then centred with x moved by (1920 - 606) / 2 = 657.
                    if (cur > ratio) { nh = h; nw = (int)(h * ratio); }
                    else              { nw = w; nh = (int)(w / ratio); }
                    nw = (nw / 2) * 2; nh = (nh / 2) * 2;
                    if (nw > 0 && nh > 0)
                    {
                        x += (w - nw) / 2;
                        y += (h - nh) / 2;
                        w = nw; h = nh;
                    }
                }
            }
            // The width and height are never returned smaller than 2.
            return (x, y, Math.Max(2, w), Math.Max(2, h));
        }
}
