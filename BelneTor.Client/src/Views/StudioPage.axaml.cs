/*
 * Handles pointer input on the preview's selection canvas, where clicks pick, move and resize
 * scene sources in the frame's 0–1 coordinates with edge and centre snapping, a right-click opens
 * a layer menu and a pick mode reads a pixel colour. PointerPressed fills _drag, _dragStart and
 * _dragOrigin; PointerMoved reads them until PointerReleased clears _drag. The rest keeps the
 * stream and record buttons, target text, live badge, statistics, audio meters and mute icons in
 * step with the studio controller and settings. It also writes transition, volume and mute changes
 * back. The _loading flag tells change handlers to ignore values the page sets itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using BelneTor.Client.Services.Studio;
using BelneTor.Core;
using System.Threading.Tasks;

namespace BelneTor.Client.Views;

public partial class StudioPage : UserControl
{
    // === Seçim, taşıma, boyutlandırma ===

    private async void Preview_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var scene = ActiveScene;
        // Without an active scene no click does anything.
        if (scene == null)
        {
            return;
        }
        var props = e.GetCurrentPoint(SelectionCanvas).Properties;
        var pos = e.GetPosition(SelectionCanvas);
        var n = ToNormalized(pos);

        // In colour-pick mode a right-click is not handled here and falls through to the
        // left-button check below, which returns.
        if (props.IsRightButtonPressed && !_pickingColor)
        {
            // OBS'in seçim menüsü: aynı noktada üst üste durabilen kaynakları listele
            e.Handled = true;
            ShowLayersAt(scene, n);
            return;
        }
        if (!props.IsLeftButtonPressed)
        {
            return;
        }

        // Pick mode takes the left click before any selection or drag logic runs.
        if (_pickingColor)
        {
            // Piksel seçim modu: tıklanan önizleme noktasındaki pikselin rengi alınır.
            e.Handled = true;
            await PickColorAtAsync(pos);
            return;
        }

        var current = SelectedSource;
        // A resize starts only on the handle of a visible selected source. Holding Alt skips this
        // test so Alt-click can cycle through sources even over the handle.
        if (current is { Visible: true } && NearHandle(pos, current) && !e.KeyModifiers.HasFlag(KeyModifiers.Alt))
        {
            _drag = DragMode.Resize;
        }
        else
        {
            // Tıklama, noktadaki görünür kaynaklardan seçili olanı korur; Alt'ı basılı
            // tutarak tıklamak aynı noktadaki bir sonraki kaynağı seçer.
            var hits = scene.Sources.Where(s => s.Visible && Contains(s, n)).ToList();
            if (hits.Count == 0)
            {
                // A click on empty space clears the selection, refreshing only when something was
                // selected, and starts no drag.
                if (_selectedSourceId != null)
                {
                    _selectedSourceId = null;
                    RefreshSources();
                    RefreshProperties();
                }
                return;
            }
            var index = hits.FindIndex(s => s.Id == _selectedSourceId);
            // With hits [A, B, C] and B selected (index 1), a plain click keeps B, Alt-click picks
            // C, and Alt-click on C wraps to A through the modulo. If the selection is not under
            // the point, the first hit wins.
            var picked = index < 0 ? hits[0] : e.KeyModifiers.HasFlag(KeyModifiers.Alt)
                ? hits[(index + 1) % hits.Count] : hits[index];
            SelectSource(picked);
            current = picked;
            _drag = DragMode.Move;
        }

        // The press point and the source's starting geometry are kept so each move is computed as
        // origin plus the total delta. Snapped positions never accumulate into drift.
        _dragStart = n;
        _dragOrigin = (current.X, current.Y, current.Width, current.Height);
        // Capture keeps move and release events coming to the canvas even when the pointer leaves
        // it.
        e.Pointer.Capture(SelectionCanvas);
        e.Handled = true;
    }

    /// <summary>
    /// Sağ tık seçim menüsü: tıklanan noktadaki tüm kaynaklar (üstten alta).
    /// </summary>
    private void ShowLayersAt(StudioScene scene, Point n)
    {
        var hits = scene.Sources.Where(s => s.Visible && Contains(s, n)).ToList();
        if (hits.Count == 0)
        {
            return;
        }
        // The current selection stays selected if it lies under the point, else the first hit
        // does. It is selected before the menu opens so the layer actions below target it.
        var selected = hits.FirstOrDefault(s => s.Id == _selectedSourceId) ?? hits[0];
        SelectSource(selected);

        var items = new List<Control>();
        // The layer list appears only when sources overlap; its first item is a disabled label.
        if (hits.Count > 1)
        {
            items.Add(new MenuItem { Header = "Bu noktadaki katmanlar (üstten alta)", IsEnabled = false });
            foreach (var hit in hits)
            {
                // A filled dot marks the selected layer, a hollow one the others.
                var item = new MenuItem { Header = (hit.Id == selected.Id ? "● " : "○ ") + hit.Name };
                item.Click += (_, _) => SelectSource(hit);
                items.Add(item);
            }
            items.Add(new Separator());
        }
        // Actions for the chosen source always follow, whether or not the overlap list is shown.
        items.AddRange(LayerMenuItems(selected));

        var menu = new ContextMenu { ItemsSource = items };
        menu.Open(SelectionCanvas);
    }

    private void Preview_PointerMoved(object? sender, PointerEventArgs e)
    {
        var pos = e.GetPosition(SelectionCanvas);
        var selected = SelectedSource;
        if (_drag == DragMode.None)
        {
            // Hover cursor priority: crosshair in pick mode, then the corner cursor on the resize
            // handle, then the move cursor inside the selected source. The handle test comes first
            // because the handle may also lie inside the source.
            SelectionCanvas.Cursor = _pickingColor
                ? new Cursor(StandardCursorType.Cross)
                : selected is { Visible: true } && NearHandle(pos, selected)
                    ? new Cursor(StandardCursorType.BottomRightCorner)
                    : selected is { Visible: true } && Contains(selected, ToNormalized(pos))
                        ? new Cursor(StandardCursorType.SizeAll)
                        : Cursor.Default;
            return;
        }
        // The selection can be gone while a drag is still active; then moves are ignored.
        if (selected == null)
        {
            return;
        }
        var n = ToNormalized(pos);
        // Deltas are in the same normalized units as the stored origin.
        var dx = n.X - _dragStart.X;
        var dy = n.Y - _dragStart.Y;
        if (_drag == DragMode.Move)
        {
            // Example: origin X 0.2 and dx 0.06 give 0.26. With width 0.5 the centre test compares
            // |0.26 + 0.25 − 0.5| = 0.01 with SnapDistance and, if smaller, returns 0.25.
            selected.X = Snap(_dragOrigin.X + dx, selected.Width);
            selected.Y = Snap(_dragOrigin.Y + dy, selected.Height);
        }
        else
        {
            // Size is clamped between MinSize and 4 before its far edge is snapped. The current X
            // and Y are used, which a resize leaves unchanged.
            selected.Width = SnapEdge(selected.X, Math.Clamp(_dragOrigin.W + dx, MinSize, 4));
            selected.Height = SnapEdge(selected.Y, Math.Clamp(_dragOrigin.H + dy, MinSize, 4));
        }
        // Each move is committed at once so the preview follows the drag.
        Commit();
        // _loading is raised while the geometry boxes are refilled so their change handlers do not
        // write the same values back.
        _loading = true;
        FillGeometryBoxes(selected);
        _loading = false;
    }

    private void Preview_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // A release with no drag in progress is ignored.
        if (_drag == DragMode.None)
        {
            return;
        }
        _drag = DragMode.None;
        e.Pointer.Capture(null);
        // The final geometry is committed once more after capture is released.
        Commit();
    }

    /// <summary>
    /// Ekran kenarlarına ve ortasına mıknatıs.
    /// </summary>
    private static double Snap(double pos, double size)
    {
        // The position is clamped to −1..2, so a source may hang partly off the frame but not
        // drift arbitrarily far.
        pos = Math.Clamp(pos, -1.0, 2.0);
        // The tests run as left edge, right edge, then centre, and the first one within
        // SnapDistance wins.
        if (Math.Abs(pos) < SnapDistance)
        {
            return 0;
        }
        if (Math.Abs(pos + size - 1) < SnapDistance)
        {
            return 1 - size;
        }
        if (Math.Abs(pos + size / 2 - 0.5) < SnapDistance)
        {
            return 0.5 - size / 2;
        }
        return pos;
    }

    /// <summary>
    /// Only the far edge snaps: if pos + size lands within SnapDistance of 1, the size becomes 1 −
    /// pos. Example: pos 0.3 and size 0.69 give an edge 0.01 short; if that is inside SnapDistance,
    /// the size becomes 0.7.
    /// </summary>
    private static double SnapEdge(double pos, double size) =>
        Math.Abs(pos + size - 1) < SnapDistance ? 1 - pos : size;

    // === Arayüz ===

    private void OnStudioChanged()
    {
        RefreshControls();
        RefreshScenes();
    }

    private void RefreshControls()
    {
        // Both the controller and the settings are needed, because the target text mixes values
        // from each.
        if (_studio == null || _settings == null)
        {
            return;
        }
        var streaming = _studio.IsStreaming;
        var state = _studio.StreamOutput?.State;
        StreamButton.Classes.Clear();
        StreamButton.Classes.Add(streaming ? "danger" : "primary");
        StreamButtonText.Text = !streaming ? "Yayını Başlat" :
            state == StudioOutputState.Connecting ? "Bağlanıyor… (iptal)" : "Yayını Durdur";
        // While streaming the button stays enabled even when busy, so a connecting stream can
        // still be cancelled.
        StreamButton.IsEnabled = !_studio.IsStreamBusy || streaming;

        var recording = _studio.IsRecording;
        RecordButton.Classes.Clear();
        RecordButton.Classes.Add(recording ? "danger" : "outline");
        RecordButtonText.Text = recording ? "Kaydı Durdur" : "Kaydı Başlat";
        RecordButton.IsEnabled = !_studio.IsRecordBusy;
        RecBadge.IsVisible = recording;

        var platform = StreamTargets.GetPlatform(_settings.StreamPlatform);
        var server = _studio.DescribeServer(platform);
        var (ow, oh) = _studio.OutputSize;
        var fps = _studio.OutputFps;
        // The key warning is shown only for non-custom platforms whose key store holds no key.
        var keyWarn = platform.Id != "custom" && !_studio.KeyStore.HasKey ? " • Yayın anahtarı girilmedi" : "";
        // The plan-limit note appears when the output differs from what was asked. Example: a
        // 1280×720 output against a 1080 setting gives min 720 ≠ 1080, so it is marked capped.
        var capped = Math.Min(ow, oh) != _settings.StreamResolution || fps != _settings.StreamFps;
        TargetText.Text = platform.Label +
                          " • " + (server.Length > 0 ? server : "sunucu girilmedi") + "\n" +
                          $"{ow}×{oh}, {fps} FPS{(capped ? " (plan sınırı)" : "")}, {_settings.StreamVideoBitrate} Kbps" + keyWarn;
        UpdateLiveBadge(state);
        UpdateMuteIcons();
        UpdateStats();
    }

    private void UpdateLiveBadge(StudioOutputState? state)
    {
        // A null state or any unlisted state shows the offline badge.
        var (text, foreground, background) = state switch
        {
            StudioOutputState.Live => ("● CANLI", "DangerBrush", "DangerSoftBrush"),
            StudioOutputState.Connecting => ("BAĞLANIYOR", "WarningBrush", "WarningSoftBrush"),
            StudioOutputState.Reconnecting => ("YENİDEN BAĞLANIYOR", "WarningBrush", "WarningSoftBrush"),
            _ => ("ÇEVRİMDIŞI", "TextSecondaryBrush", "ElevatedBrush"),
        };
        LiveBadgeText.Text = text;
        LiveBadgeText.Foreground = Brush(foreground);
        LiveBadge.Background = Brush(background);
    }

    private void UpdateStats()
    {
        if (_studio == null)
        {
            return;
        }
        // Stats are null when no stream output exists, and then placeholders are shown.
        var stats = _studio.StreamOutput?.GetStats();
        if (stats != null)
        {
            StatState.Text = stats.State switch
            {
                StudioOutputState.Connecting => "Bağlanıyor…",
                StudioOutputState.Live => "Canlı",
                StudioOutputState.Reconnecting => "Yeniden bağlanıyor…",
                StudioOutputState.Stopping => "Durduruluyor…",
                StudioOutputState.Failed => "Hata",
                _ => "Hazır",
            };
            StatDuration.Text = StudioController.FormatDuration(stats.Elapsed);
            StatBitrate.Text = $"{stats.BitrateKbps:0} Kbps";
            StatDropped.Text = $"{stats.FramesDropped} (%{stats.DropPercent:0.0})";
            StatReconnects.Text = stats.Reconnects.ToString();
            // The badge is set again from the stats state, so after RefreshControls calls this
            // method the stats state decides the badge.
            UpdateLiveBadge(stats.State);
        }
        else
        {
            StatState.Text = "Hazır";
            StatDuration.Text = "—";
            StatBitrate.Text = "—";
            StatDropped.Text = "—";
            StatReconnects.Text = "0";
        }
        var record = _studio.RecordOutput?.GetStats();
        StatRecord.Text = record == null ? "—" : StudioController.FormatDuration(record.Elapsed);
        RecBadgeText.Text = record == null ? "● KAYIT" : "● KAYIT " + StudioController.FormatDuration(record.Elapsed);

        var engine = _studio.Engine;
        if (engine != null)
        {
            var e = engine.GetStats();
            StatRender.Text = $"{e.RenderMsAverage:0.0} ms (en çok {e.RenderMsMax:0})";
        }
        else
        {
            StatRender.Text = "—";
        }
    }

    private void UpdateMeters()
    {
        if (_studio == null)
        {
            return;
        }
        SetMeter(SystemMeter, _studio.SystemInput.Peak);
        SetMeter(MicMeter, _studio.MicInput.Peak);
    }

    private void SetMeter(Border meter, float peak)
    {
        var parent = meter.Parent as Border;
        // The track width comes from the parent border; if the parent is not a Border, the meter
        // width becomes 0.
        var trackWidth = parent?.Bounds.Width ?? 0;
        // The peak is converted to dBFS as 20·log10(peak), and silence (peak ≤ 0) is treated as
        // −100 dB.
        var db = peak > 0 ? 20 * Math.Log10(peak) : -100;
        // Metre çubuğu -60 dBFS üstünden dolar
        var normalized = Math.Clamp((db + 60) / 60.0, 0, 1);
        // Example: peak 0.1 gives −20 dB, so (−20 + 60) / 60 ≈ 0.67 of the track. Peak 0.5 gives
        // about −6 dB and so shows the warning colour.
        meter.Width = trackWidth * normalized;
        // OBS: yeşil < -9 dBFS, sarı < -1 dBFS, üstü kırmızı
        meter.Background = Brush(db > -1 ? "DangerBrush" : db > -9 ? "WarningBrush" : "SuccessBrush");
    }

    private void UpdateMuteIcons()
    {
        if (_studio == null || _settings == null)
        {
            return;
        }
        // Segoe MDL2: E767 hoparlör, E720 mikrofon
        SystemMuteIcon.Text = _studio.SystemInput.Muted ? "\uE74F" : "\uE767";
        MicMuteIcon.Text = _studio.MicInput.Muted ? "\uEC54" : "\uE720";
        SystemMuteIcon.Foreground = Brush(_studio.SystemInput.Muted ? "DangerBrush" : "TextSecondaryBrush");
        MicMuteIcon.Foreground = Brush(_studio.MicInput.Muted ? "DangerBrush" : "TextSecondaryBrush");
        // The labels show whether the settings include each source in the stream.
        SystemAudioLabel.Text = _settings.StreamSystemAudio ? "Sistem sesi" : "Sistem sesi (kapalı)";
        MicAudioLabel.Text = _settings.StreamMicrophone ? "Mikrofon" : "Mikrofon (kapalı)";
    }

    private void SystemMute_Click(object? sender, RoutedEventArgs e)
    {
        if (_studio == null)
        {
            return;
        }
        _studio.SystemInput.Muted = !_studio.SystemInput.Muted;
        UpdateMuteIcons();
    }

    private void MicMute_Click(object? sender, RoutedEventArgs e)
    {
        _studio?.ToggleMicMute();
        UpdateMuteIcons();
    }

    private void OnVolumeChanged()
    {
        if (_loading || _studio == null || _settings == null)
        {
            return;
        }
        // Slider values are divided by 100, so a slider at 50 stores a volume of 0.5. Settings are
        // saved on every change.
        _settings.StreamSystemVolume = SystemVolumeSlider.Value / 100;
        _settings.StreamMicVolume = MicVolumeSlider.Value / 100;
        _studio.SystemInput.Volume = (float)_settings.StreamSystemVolume;
        _studio.MicInput.Volume = (float)_settings.StreamMicVolume;
        _settings.Save();
    }

    // === Sahne geçiş efektleri ===

    private void RefreshTransition()
    {
        if (_studio == null)
        {
            return;
        }
        var kind = _studio.Document.Transition;
        SetSeg(TransitionCut, kind == StudioTransitionKind.Cut);
        SetSeg(TransitionFade, kind == StudioTransitionKind.Fade);
        SetSeg(TransitionSlide, kind == StudioTransitionKind.Slide);
        // The duration slider is enabled only for the kinds other than Cut.
        TransitionSlider.IsEnabled = kind != StudioTransitionKind.Cut;
        TransitionMsText.Text = $"{_studio.Document.TransitionMs} ms";
    }

    private static void SetSeg(Button button, bool active)
    {
        button.Classes.Clear();
        button.Classes.Add(active ? "seg-active" : "seg");
    }

    private void Transition_Click(object? sender, RoutedEventArgs e)
    {
        // Each button's Tag must name a StudioTransitionKind member; a missing or unknown tag is
        // ignored.
        if (_studio == null || sender is not Button { Tag: string tag }
            || !Enum.TryParse<StudioTransitionKind>(tag, out var kind))
        {
            return;
        }
        _studio.Document.Transition = kind;
        _studio.CommitDocument();
        RefreshTransition();
    }

    private void OnTransitionDurationChanged()
    {
        if (_loading || _studio == null)
        {
            return;
        }
        // The slider value is truncated to whole milliseconds before it is committed.
        _studio.Document.TransitionMs = (int)TransitionSlider.Value;
        _studio.CommitDocument();
        TransitionMsText.Text = $"{_studio.Document.TransitionMs} ms";
    }

    private async void Stream_Click(object? sender, RoutedEventArgs e)
    {
        if (_studio == null)
        {
            return;
        }
        // The same button stops an active stream, including one that is still connecting.
        if (_studio.IsStreaming)
        {
            await _studio.StopStreamAsync();
            return;
        }
        // FFmpeg availability is checked before the settings are validated; a validation problem
        // is shown and the settings page is asked to open.
        if (!await EnsureFfmpegAsync())
        {
            return;
        }
        if (_studio.ValidateStreamSettings() is { } problem)
        {
            ShowStatus(problem);
            OpenSettingsRequested?.Invoke();
            return;
        }
        if (!await _studio.StartStreamAsync())
        {
            // When the controller gives no error text, a generic message is shown instead.
            ShowStatus(_studio.LastStreamError ?? "Yayın başlatılamadı");
        }
    }

    private async void Record_Click(object? sender, RoutedEventArgs e)
    {
        if (_studio == null)
        {
            return;
        }
        if (_studio.IsRecording)
        {
            await _studio.StopRecordingAsync();
            return;
        }
        // Recording needs FFmpeg too but has no settings validation step.
        if (!await EnsureFfmpegAsync())
        {
            return;
        }
        if (!await _studio.StartRecordingAsync())
        {
            ShowStatus("Kayıt başlatılamadı (ayrıntılar günlükte)");
        }
    }

    private void OpenSettings_Click(object? sender, RoutedEventArgs e) => OpenSettingsRequested?.Invoke();

    // === Uyarı mesajı ===

    private void ShowStatus(string message)
    {
        StatusMessage.Text = message;
        StatusMessage.IsVisible = true;
        // Only a UTC deadline 8 seconds ahead is stored here, and a new message resets it.
        _statusUntil = DateTime.UtcNow.AddSeconds(8);
    }

    /// <summary>True when FFmpeg is at hand; otherwise says where to get it.</summary>
    private async Task<bool> EnsureFfmpegAsync()
    {
        if (_studio == null) return false;
        // A local copy is captured so the background lambda does not read the field, which may
        // change meanwhile. FfmpegPath is evaluated on the thread pool, not the UI thread.
        var studio = _studio;
        if (await Task.Run(() => studio.FfmpegPath) != null) return true;
        ShowStatus("Canlı yayın ve kayıt için FFmpeg gerekli (Ayarlar > Kayıt Çıktısı > FFmpeg İndir)");
        return false;
    }

    private async Task<string?> AskTextAsync(string title, string prompt, string initial)
    {
        // Without a hosting Window no dialog can be shown, and the result is null.
        if (TopLevel.GetTopLevel(this) is not Window owner)
        {
            return null;
        }
        var value = (await new InputDialog(title, prompt, initial).ShowDialog<string?>(owner))?.Trim();
        // A cancelled dialog stays null. Otherwise the input is trimmed and cut to MaxNameLength
        // characters.
        return value is { Length: > StudioDocument.MaxNameLength } ? value[..StudioDocument.MaxNameLength] : value;
    }

    /// <summary>
    /// Looks up a brush by resource key in the application resources and falls back to gray when
    /// the key is missing or is not a brush.
    /// </summary>
    private static IBrush Brush(string key)
        => Avalonia.Application.Current?.Resources.TryGetValue(key, out var b) == true && b is IBrush brush
            ? brush : Brushes.Gray;
}
