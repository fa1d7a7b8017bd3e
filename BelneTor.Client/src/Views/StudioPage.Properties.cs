/*
 * Binds the studio's properties panel to the selected source and writes edits back into it.
 * RefreshProperties copies the source's fields into the controls. The change, click and lost-focus
 * handlers write control values back into the source and then call Commit, often followed by
 * RefreshSources or RefreshProperties. The shared _loading flag is raised while controls are
 * filled from code, so the handlers skip the change events that filling raises. Geometry is stored
 * normalized to CanvasSize and shown in pixels. A timer tick drives preview copying, the periodic
 * status refreshes and the selection overlay, which maps normalized source rectangles onto the
 * letterboxed preview.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;

using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BelneTor.Client.Services;
using BelneTor.Client.Services.Studio;
using BelneTor.Capture;
using BelneTor.Core.Abstractions;

namespace BelneTor.Client.Views;

public partial class StudioPage : UserControl
{
    private void RefreshProperties()
    {
        // The overlay is updated before the early return so a cleared selection also hides the
        // selection box.
        var source = SelectedSource;
        NoSourceText.IsVisible = source == null;
        PropertiesPanel.IsVisible = source != null;
        UpdateSelectionOverlay();
        if (source == null) return;

        // Raised so that the SelectedItem, IsChecked and Text assignments below do not reach the
        // change handlers and write half-filled values back into the source. The finally block
        // lowers it even if filling throws.
        _loading = true;
        try
        {
            SourceNameBox.Text = source.Name;
            SourceKindText.Text = KindLabel(source.Kind);
            FillGeometryBoxes(source);
            OpacitySlider.Value = Math.Round(source.Opacity * 100);
            OpacityText.Text = $"%{Math.Round(source.Opacity * 100)}";
            KeepAspectCheck.IsChecked = source.KeepAspect;
            CropFillCheck.IsChecked = source.CropToFill;
            // Crop-to-fill is hidden for text sources, though its checked state is still set from
            // the source.
            CropFillCheck.IsVisible = source.Kind != StudioSourceKind.Text;

            MonitorProps.IsVisible = source.Kind == StudioSourceKind.Monitor;
            WindowProps.IsVisible = source.Kind == StudioSourceKind.Window;
            ImageProps.IsVisible = source.Kind == StudioSourceKind.Image;
            TextProps.IsVisible = source.Kind == StudioSourceKind.Text;
            VideoProps.IsVisible = source.Kind == StudioSourceKind.Video;
            ChromaProps.IsVisible = SupportsChroma(source);
            if (SupportsChroma(source)) FillChroma(source);

            switch (source.Kind)
            {
                case StudioSourceKind.Monitor:
                    FillMonitorCombo(source);
                    MonitorCursorCheck.IsChecked = source.ShowCursor;
                    break;
                case StudioSourceKind.Window:
                    FillWindowCombo(source);
                    WindowCursorCheck.IsChecked = source.ShowCursor;
                    break;
                case StudioSourceKind.Image:
                    ImagePathText.Text = string.IsNullOrEmpty(source.ImagePath)
                        ? "Görsel seçilmedi" : Path.GetFileName(source.ImagePath);
                    ToolTip.SetTip(ImagePathText, source.ImagePath);
                    break;
                case StudioSourceKind.Video:
                    VideoPathText.Text = string.IsNullOrEmpty(source.VideoPath)
                        ? "Video seçilmedi" : Path.GetFileName(source.VideoPath);
                    ToolTip.SetTip(VideoPathText, source.VideoPath);
                    VideoLoopCheck.IsChecked = source.VideoLoop;
                    VideoAudioCheck.IsChecked = source.VideoAudio;
                    break;
                case StudioSourceKind.Text:
                    TextContentBox.Text = source.Text;
                    FontSizeBox.Text = source.FontSize.ToString();
                    // The colour item is matched by its string Tag, ignoring case. If no tag
                    // matches, FirstOrDefault yields null and the combo is left with no selection.
                    TextColorCombo.SelectedItem = TextColorCombo.Items
                        .OfType<ComboBoxItem>()
                        .FirstOrDefault(i => string.Equals(i.Tag as string, source.TextColor,
                            StringComparison.OrdinalIgnoreCase));
                    TextBackgroundCheck.IsChecked = source.TextBackground;
                    TextBoldCheck.IsChecked = source.Bold;
                    break;
            }
        }
        finally
        {
            _loading = false;
        }
        // Runs after _loading is lowered and for every source kind, so the error line always
        // reflects the newly selected source.
        UpdateSourceError();
    }

    private void FillGeometryBoxes(StudioSource source)
    {
        // Converts normalized geometry into canvas pixels, rounding to whole numbers; on a
        // 1920×1080 canvas, X = 0.25 is shown as 480 and Width = 0.5 as 960.
        var (w, h) = CanvasSize;
        PosXBox.Text = ((int)Math.Round(source.X * w)).ToString();
        PosYBox.Text = ((int)Math.Round(source.Y * h)).ToString();
        SizeWBox.Text = ((int)Math.Round(source.Width * w)).ToString();
        SizeHBox.Text = ((int)Math.Round(source.Height * h)).ToString();
    }

    // kaynak adı alanı (kaybolunca uygulanır)
    private void SourceName_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Applied only when focus leaves the box. Empty or whitespace-only names and unchanged
        // names are ignored, so a cleared box keeps the old name.
        if (_loading || SelectedSource is not { } s) return;
        var name = (SourceNameBox.Text ?? "").Trim();
        if (name.Length == 0 || name == s.Name) return;
        s.Name = name;
        Commit();
        RefreshSources();
    }

    // ---- geometri -------------------------------------------------------

    private void Geometry_KeyDown(object? sender, KeyEventArgs e)
    {
        // One Enter handler is shared by several boxes and routes by sender: the font size box
        // applies text style, the chroma colour box applies the key colour, and any other box
        // applies geometry.
        if (e.Key != Key.Enter) return;
        if (sender == FontSizeBox) ApplyTextStyle();
        else if (sender == ChromaColorBox) ApplyChromaColor();
        else ApplyGeometryFromBoxes();
        e.Handled = true;
    }

    private void Geometry_LostFocus(object? sender, RoutedEventArgs e)
        => ApplyGeometryFromBoxes();

    private void ApplyGeometryFromBoxes()
    {
        if (_loading || SelectedSource is not { } s) return;
        var (cw, ch) = CanvasSize;
        // Each box is parsed on its own, so a field that does not parse leaves that property
        // unchanged. Entering 960 for X on a 1920-wide canvas stores 0.5, and X and Y are kept
        // between -1 and 2 canvas widths or heights.
        if (int.TryParse(PosXBox.Text, out var px))
            s.X = Math.Clamp((double)px / cw, -1.0, 2.0);
        if (int.TryParse(PosYBox.Text, out var py))
            s.Y = Math.Clamp((double)py / ch, -1.0, 2.0);
        // Sizes are bounded below by MinSize, so zero or negative input cannot collapse the
        // source, and above by 4 canvas widths or heights.
        if (int.TryParse(SizeWBox.Text, out var pw))
            s.Width = Math.Clamp((double)pw / cw, MinSize, 4.0);
        if (int.TryParse(SizeHBox.Text, out var ph))
            s.Height = Math.Clamp((double)ph / ch, MinSize, 4.0);
        Commit();
        // Refilling under _loading replaces unparsable or out-of-range text with the stored,
        // clamped value without re-entering this method through the boxes' events.
        _loading = true;
        FillGeometryBoxes(s);          // eksik / negatif girdilerden sonra temizlenmiş haliyle göster
        _loading = false;
    }

    private void Layout_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedSource is not { } s) return;
        // The layout name comes from the clicked button's string Tag; a click from any other
        // sender is ignored.
        if (sender is Button { Tag: string layout }) ApplyLayout(s, layout);
    }

    private void ApplyLayout(StudioSource s, string layout)
    {
        if (layout == "fill")
        {
            // The four edge layouts below use fixed halves, for example "bottom" gives Y = 0.5 and
            // Height = 0.5; unlisted tags fall through to the centre case further down.
            s.X = 0; s.Y = 0; s.Width = 1; s.Height = 1;
        }
        else if (layout is "top" or "bottom" or "left" or "right")
        {
            (s.X, s.Y, s.Width, s.Height) = layout switch
            {
                "top" => (0.0, 0.0, 1.0, 0.5),
                "bottom" => (0.0, 0.5, 1.0, 0.5),
                "left" => (0.0, 0.0, 0.5, 1.0),
                _ => (0.5, 0.0, 0.5, 1.0),
            };
        }
        else
        {
            // köşe/merkez: boyutu koru (köşede tam ekransa %30'a küçült), konumu sabitle
            if (layout != "center" && s.Width > 0.9 && s.Height > 0.9)
            {
                // Only a corner layout shrinks a source that covers more than 90% in both
                // directions; "center" keeps the size.
                s.Width = 0.3;
                s.Height = 0.3;
            }
            (s.X, s.Y) = layout switch
            {
                "tl" => (MinSize, MinSize),
                "tr" => (1.0 - s.Width - MinSize, MinSize),
                "bl" => (MinSize, 1.0 - s.Height - MinSize),
                "br" => (1.0 - s.Width - MinSize, 1.0 - s.Height - MinSize),
                _ => ((1.0 - s.Width) / 2, (1.0 - s.Height) / 2),
            };
        }
        Commit();
        // Commit is followed by a full refresh so the pixel boxes show the new geometry.
        RefreshProperties();
    }

    private void OnOpacityChanged()
    {
        if (_loading || SelectedSource is not { } s) return;
        // The slider's 0–100 range maps to opacity 0–1; a slider value of 75 stores 0.75 and shows
        // "%75".
        s.Opacity = Math.Clamp(OpacitySlider.Value / 100.0, 0.0, 1.0);
        OpacityText.Text = $"%{Math.Round(OpacitySlider.Value)}";
        Commit();
    }

    private void KeepAspect_Click(object? sender, RoutedEventArgs e)
    {
        if (_loading || SelectedSource is not { } s) return;
        s.KeepAspect = KeepAspectCheck.IsChecked == true;
        Commit();
    }

    private void CropFill_Click(object? sender, RoutedEventArgs e)
    {
        if (_loading || SelectedSource is not { } s) return;
        s.CropToFill = CropFillCheck.IsChecked == true;
        Commit();
    }

    private void CursorCheck_Click(object? sender, RoutedEventArgs e)
    {
        // Shared by the monitor and window cursor checkboxes; the sender supplies the checked
        // state, so one handler serves both.
        if (_loading || SelectedSource is not { } s || sender is not CheckBox cb) return;
        s.ShowCursor = cb.IsChecked == true;
        Commit();
    }

    // ---- monitör --------------------------------------------------------

    private async System.Threading.Tasks.Task RefreshMonitorsAsync()
    {
        // Monitor enumeration runs through Task.Run. The combo is refilled only when the selected
        // source is a monitor, under _loading so the refill does not rewrite MonitorIndex.
        _monitors = await System.Threading.Tasks.Task.Run(ScreenCaptureFactory.GetMonitors);
        if (SelectedSource is { Kind: StudioSourceKind.Monitor } s)
        {
            _loading = true;
            FillMonitorCombo(s);
            _loading = false;
        }
    }

    private void FillMonitorCombo(StudioSource source)
    {
        MonitorCombo.Items.Clear();
        // The list is extended so a stored index past the connected monitors still has an item to
        // select. With 2 monitors and MonitorIndex = 3, four items are built and the last two
        // carry the "(bağlı değil)" label.
        int count = Math.Max(_monitors.Count, source.MonitorIndex + 1);
        for (int i = 0; i < count; i++)
        {
            string label = i < _monitors.Count
                ? _monitors[i].Name
                : $"Monitör {i + 1} (bağlı değil)";
            MonitorCombo.Items.Add(new ComboBoxItem { Content = label, Tag = i });
        }
        MonitorCombo.SelectedIndex = source.MonitorIndex;
    }

    private void MonitorCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // A negative SelectedIndex, as reported by a combo with no selection, is ignored.
        if (_loading || SelectedSource is not { Kind: StudioSourceKind.Monitor } s) return;
        if (MonitorCombo.SelectedIndex < 0) return;
        s.MonitorIndex = MonitorCombo.SelectedIndex;
        // varsayılan ad "Ekran N" ise seçilen ekranla eşitle
        if (s.Name.StartsWith("Ekran", StringComparison.Ordinal))
            s.Name = $"Ekran {s.MonitorIndex + 1}";
        Commit();
        RefreshSources();
    }

    // ---- pencere --------------------------------------------------------

    private void FillWindowCombo(StudioSource source)
    {
        // The window list is enumerated only when the cache is empty; RefreshWindows_Click is the
        // path that re-enumerates a filled list.
        if (_windows.Count == 0) _windows = WindowEnumerator.GetVisibleWindows();
        WindowCombo.Items.Clear();
        int selected = -1;
        for (int i = 0; i < _windows.Count; i++)
        {
            var w = _windows[i];
            WindowCombo.Items.Add(new ComboBoxItem { Content = w.ToString(), Tag = i });
            // The first window whose title and process name both match the stored ones is
            // selected.
            if (selected < 0 && w.Title == source.WindowTitle
                             && w.ProcessName == source.WindowProcess)
                selected = i;
        }
        // seçili pencere şu an kapalı/listede yoksa bile başlığı göster
        if (selected < 0 && source.WindowTitle.Length > 0)
        {
            WindowCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{source.WindowProcess} — {source.WindowTitle} (kapalı)",
                Tag = -1
            });
            selected = WindowCombo.Items.Count - 1;
        }
        WindowCombo.SelectedIndex = selected;
    }

    private void RefreshWindows_Click(object? sender, RoutedEventArgs e)
    {
        _windows = WindowEnumerator.GetVisibleWindows();
        if (SelectedSource is { Kind: StudioSourceKind.Window } s)
        {
            _loading = true;
            FillWindowCombo(s);
            _loading = false;
        }
    }

    private void WindowCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || SelectedSource is not { Kind: StudioSourceKind.Window } s) return;
        if (WindowCombo.SelectedItem is not ComboBoxItem item
            || item.Tag is not int idx || idx < 0 || idx >= _windows.Count)
            return;
        var w = _windows[idx];
        s.WindowTitle = w.Title;
        s.WindowProcess = w.ProcessName;
        // Choosing a window renames the source to the window's process name and overwrites any
        // custom name.
        s.Name = w.ProcessName;
        Commit();
        RefreshSources();
    }

    // ---- görsel / metin -------------------------------------------------

    private async void BrowseImage_Click(object? sender, RoutedEventArgs e)
    {
        if (SelectedSource is not { Kind: StudioSourceKind.Image } s) return;
        // Only the path from the picked tuple is stored; the header width and height are not used
        // here.
        var picked = await PickImageAsync();
        if (picked == null) return;
        s.ImagePath = picked.Value.Path;
        Commit();
        RefreshProperties();
    }

    /// Dosya seçiciyi açar ve başlığı okuyup doğrular. Seçim yoksa null.
    private async System.Threading.Tasks.Task<(string Path, int Width, int Height)?> PickImageAsync()
    {
        // No top-level window means no storage provider, so the picker is not shown and null is
        // returned.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return null;

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Görsel seç",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Görseller")
                {
                    // Picker patterns are built from the decoder's extension list, for example
                    // ".png" becomes "*.png".
                    Patterns = StudioImageDecoder.Extensions.Select(x => "*" + x).ToArray()
                },
            }
        });
        if (files.Count == 0) return null;

        var path = files[0].TryGetLocalPath();
        // The extension is checked again after picking because the result may have no local path
        // or may not match the filter.
        if (path == null || !StudioImageDecoder.Extensions.Contains(
                System.IO.Path.GetExtension(path).ToLowerInvariant()))
        {
            ShowStatus("Görsel PNG, JPEG, BMP veya GIF olmalı");
            return null;
        }
        if (!StudioImageCache.IsLocalPath(path))
        {
            ShowStatus("Ağ yolundaki görseller desteklenmiyor; dosyayı bilgisayara kopyalayın");
            return null;
        }
        try
        {
            // The file is limited to 20 × 1024 × 1024 = 20,971,520 bytes, checked before the whole
            // file is read into memory.
            if (new System.IO.FileInfo(path).Length > 20L * 1024 * 1024)
            {
                ShowStatus("Görsel 20 MB'tan büyük olamaz");
                return null;
            }
            var bytes = await System.IO.File.ReadAllBytesAsync(path);
            // A header that cannot be read, or one that reports a zero or negative dimension,
            // rejects the file.
            if (!StudioImageDecoder.TryReadHeader(bytes, out var w, out var h)
                || w <= 0 || h <= 0)
            {
                ShowStatus("Dosya geçerli bir görsel değil");
                return null;
            }
            return (path, w, h);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowStatus("Görsel okunamadı: " + ex.Message);
            return null;
        }
    }

    private void TextContent_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_loading || SelectedSource is not { Kind: StudioSourceKind.Text } s) return;
        var text = TextContentBox.Text ?? "";
        // An unchanged text skips refitting, committing and refreshing.
        if (text == s.Text) return;
        s.Text = text;
        FitTextToContent(s);
        Commit();
        RefreshProperties();
    }

    private void TextStyle_LostFocus(object? sender, RoutedEventArgs e)
        => ApplyTextStyle();

    private void ApplyTextStyle()
    {
        if (_loading || SelectedSource is not { Kind: StudioSourceKind.Text } s) return;
        // Font size is clamped to 8–400. Text that does not parse leaves the size as it was, but
        // the content is still refitted and committed.
        if (int.TryParse(FontSizeBox.Text, out var size))
            s.FontSize = Math.Clamp(size, 8, 400);
        FitTextToContent(s);
        Commit();
        RefreshProperties();
    }

    private void TextColor_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || SelectedSource is not { Kind: StudioSourceKind.Text } s) return;
        // Only items that carry a string Tag change the colour.
        if (TextColorCombo.SelectedItem is ComboBoxItem item && item.Tag is string color)
        {
            s.TextColor = color;
            Commit();
        }
    }

    private void TextFlag_Click(object? sender, RoutedEventArgs e)
    {
        if (_loading || SelectedSource is not { Kind: StudioSourceKind.Text } s) return;
        // Both flags are read on every click, whichever checkbox was clicked, so one handler
        // serves both.
        s.TextBackground = TextBackgroundCheck.IsChecked == true;
        s.Bold = TextBoldCheck.IsChecked == true;
        FitTextToContent(s);
        Commit();
        RefreshProperties();
    }

    private void UpdateSourceError()
    {
        string? message = null;
        // Errors are looked up by source Id in the engine's SourceErrors. With no selection, no
        // engine or no entry, the message stays null and the line is hidden.
        if (SelectedSource is { } s && _studio?.Engine is { } engine)
            engine.SourceErrors.TryGetValue(s.Id, out message);
        SourceErrorText.Text = message ?? "";
        SourceErrorText.IsVisible = !string.IsNullOrEmpty(message);
    }

    // ---- döngü ----------------------------------------------------------

    private void OnTimer()
    {
        if (_studio == null) return;
        // The tick counter splits the work by rate: the preview on every tick, the meters on every
        // 3rd tick, and stats, errors, the overlay and status expiry on every 15th.
        _tick++;

        UpdatePreview();
        if (_tick % 3 == 0) UpdateMeters();
        if (_tick % 15 == 0)
        {
            UpdateStats();
            UpdateSourceError();
            // The overlay is not refreshed by the timer while a drag is in progress.
            if (_drag == DragMode.None) UpdateSelectionOverlay();
            // A status message is hidden on the first 15th tick after _statusUntil passes, so it
            // can stay up to 15 ticks longer.
            if (StatusMessage.IsVisible && DateTime.UtcNow > _statusUntil)
                StatusMessage.IsVisible = false;
        }
    }

    private void UpdatePreview()
    {
        var engine = _studio?.Engine;
        if (engine == null)
        {
            PreviewPlaceholder.IsVisible = true;
            return;
        }

        // The bitmap is rebuilt when a different engine instance appears. It uses the engine's
        // preview size and premultiplied BGRA, and resetting the version to -1 forces the next
        // copy.
        if (!ReferenceEquals(engine, _previewEngine) || _preview == null)
        {
            _preview = new WriteableBitmap(
                new PixelSize(engine.PreviewWidth, engine.PreviewHeight),
                new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            PreviewImage.Source = _preview;
            _previewEngine = engine;
            _previewVersion = -1;
            PreviewInfo.Text = $"{engine.Width}×{engine.Height} • {engine.Fps} FPS";
            UpdateSelectionOverlay();
        }

        long version = engine.PreviewVersion;
        // An unchanged PreviewVersion skips the copy, so frames are not copied again between
        // engine updates.
        if (version == _previewVersion) return;

        // The engine writes straight into the locked bitmap memory, using RowBytes as the stride;
        // the using block ends the lock before the image is invalidated.
        using (var fb = _preview.Lock())
            engine.CopyPreview(fb.Address, fb.RowBytes);

        _previewVersion = version;
        PreviewPlaceholder.IsVisible = false;
        PreviewImage.InvalidateVisual();
    }

    // ---- önizleme seçimi ------------------------------------------------

    /// Önizleme üzerindeki görüntü alanının dikdörtgeni (kontrol pikseli).
    private Rect ImageRect()
    {
        var b = PreviewHost.Bounds.Size;
        var (w, h) = CanvasSize;
        if (b.Width <= 0 || b.Height <= 0) return default;
        // Fits the canvas into the host while keeping its aspect ratio, then centres it. For an
        // 800×600 host and a 1920×1080 canvas the scale is min(0.4167, 0.5556), giving Rect(0, 75,
        // 800, 450).
        double s = Math.Min(b.Width / w, b.Height / h);
        double iw = w * s, ih = h * s;
        return new Rect((b.Width - iw) / 2, (b.Height - ih) / 2, iw, ih);
    }

    private Point ToNormalized(Point p)
    {
        var r = ImageRect();
        // Inverse of the mapping in ImageRect. An empty image rect yields (0, 0), and points
        // outside the image map below 0 or above 1.
        return r.Width <= 0 ? default : new Point((p.X - r.X) / r.Width, (p.Y - r.Y) / r.Height);
    }

    private void UpdateSelectionOverlay()
    {
        var s = SelectedSource;
        var r = ImageRect();
        // Hidden sources get no overlay, and neither does a preview host that has not been laid
        // out yet.
        if (s == null || !s.Visible || r.Width <= 0)
        {
            SelectionBox.IsVisible = false;
            SelectionHandle.IsVisible = false;
            return;
        }
        double left = r.X + s.X * r.Width;
        double top = r.Y + s.Y * r.Height;
        double width = s.Width * r.Width;
        double height = s.Height * r.Height;

        Canvas.SetLeft(SelectionBox, left);
        Canvas.SetTop(SelectionBox, top);
        // The box is kept at least 2 pixels wide and high so tiny sources stay visible.
        SelectionBox.Width = Math.Max(2, width);
        SelectionBox.Height = Math.Max(2, height);

        // The handle is placed 6 pixels up and left of the bottom-right corner.
        Canvas.SetLeft(SelectionHandle, left + width - 6);
        Canvas.SetTop(SelectionHandle, top + height - 6);

        SelectionBox.IsVisible = true;
        SelectionHandle.IsVisible = true;
    }

    private bool NearHandle(Point p, StudioSource s)
    {
        var r = ImageRect();
        double fx = r.X + (s.X + s.Width) * r.Width;
        double fy = r.Y + (s.Y + s.Height) * r.Height;
        // A hit counts within 9 control pixels of the bottom-right corner on each axis, an 18×18
        // square.
        return Math.Abs(p.X - fx) <= 9 && Math.Abs(p.Y - fy) <= 9;
    }

    /// <summary>
    /// Tests a normalized point against the source rectangle, edges included.
    /// </summary>
    private static bool Contains(StudioSource s, Point n)
        => n.X >= s.X && n.X <= s.X + s.Width && n.Y >= s.Y && n.Y <= s.Y + s.Height;
}
