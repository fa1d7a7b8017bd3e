/*
 * Manages scene order and the source layers of the active scene. It builds the source list rows,
 * adds screen, window, image, video and text sources, edits chroma-key settings, and reorders or
 * resizes layers. Each change follows the same pattern: mutate the StudioSource or the scene's
 * Sources list, call Commit (or CommitDocument for scenes), then rebuild the UI with
 * RefreshSources and/or RefreshProperties. Selection is held as _selectedSourceId rather than an
 * object reference, so rebuilt rows get their highlight back by comparing ids. Index 0 of Sources
 * is the top layer: adding "on top" inserts at 0, and a move of -1 brings a layer forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BelneTor.Client.Services;
using BelneTor.Client.Services.Studio;

namespace BelneTor.Client.Views;

    public partial class StudioPage : UserControl
    {
        // ----- sahneler -----

        private void MoveScene(int delta)
        {
            // The pattern binds the active scene. Without a studio or an active scene there is
            // nothing to move.
            if (_studio is null || ActiveScene is not { } scene) return;
            var list = _studio.Document.Scenes;
            var index = list.IndexOf(scene);
            var target = index + delta;
            // An index below 0 means the scene is not in the list. The target bounds make moving
            // the first scene up or the last scene down a no-op; for example, with 3 scenes, index
            // 2 with delta +1 gives target 3 ≥ 3 and returns.
            if (index < 0 || target < 0 || target >= list.Count) return;

            (list[index], list[target]) = (list[target], list[index]);
            // The swapped order is committed before RefreshScenes rebuilds the list from the
            // document.
            _studio.CommitDocument();
            RefreshScenes();
        }

        // ----- kaynaklar -----

        private void RefreshSources()
        {
            // The panel is rebuilt from scratch on every call, so old rows and their handlers are
            // dropped first. With no active scene the panel simply stays empty.
            SourcesPanel.Children.Clear();
            if (ActiveScene is not { } scene) return;

            // An empty scene only adds a hint. The loop below then runs zero times, and the
            // selection overlay is still updated.
            if (scene.Sources.Count == 0)
            {
                SourcesPanel.Children.Add(new TextBlock
                {
                    Text = "Kaynak yok. + ile ekran, pencere, görsel veya metin ekleyin.",
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brush("TextMutedBrush"),
                    Margin = new Thickness(4, 6),
                });
            }

            foreach (var source in scene.Sources)
            {
                // The eye button's glyph and tooltip come from the current Visible flag.
                var visibility = new Button
                {
                    Classes = { "icon-btn" },
                    Width = 26, Height = 24,
                    Content = new TextBlock
                    {
                        Classes = { "icon" },
                        Text = source.Visible ? "\uE7B3" : "\uED1A",
                        FontSize = 12,
                    },
                };
                ToolTip.SetTip(visibility, source.Visible ? "Gizle" : "Göster");
                // The handler captures the source object itself. It flips Visible, commits, and
                // rebuilds the whole list, which replaces this button with a fresh one.
                visibility.Click += (_, _) =>
                {
                    source.Visible = !source.Visible;
                    Commit();
                    RefreshSources();
                };

                // The highlight comes from comparing ids, so it survives the rebuild.
                var row = MakeRow(KindIcon(source.Kind), source.Name, source.Id == _selectedSourceId,
                    trailing: visibility, leadingIsIcon: true);
                // Hidden sources stay in the list but are dimmed.
                if (!source.Visible) row.Opacity = 0.55;

                // Each row gets its own context menu whose actions are bound to this row's source.
                row.ContextMenu = new ContextMenu { ItemsSource = LayerMenuItems(source) };

                row.PointerPressed += (_, e) =>
                {
                    var point = e.GetCurrentPoint(row).Properties;
                    // Only the left or right button selects; other buttons are ignored. A right
                    // press also selects the row, so the properties panel matches the row whose
                    // menu opens.
                    if (!point.IsLeftButtonPressed && !point.IsRightButtonPressed) return;

                    _selectedSourceId = source.Id;
                    RefreshSources();
                    RefreshProperties();
                };
                SourcesPanel.Children.Add(row);
            }

            // The overlay is updated after the rows because the selection may have changed.
            UpdateSelectionOverlay();
        }

        /// <summary>
        /// Monitor and any kind not listed fall to the default glyph.
        /// </summary>
        private static string KindIcon(StudioSourceKind kind) => kind switch
        {
            StudioSourceKind.Window => "\uE737",
            StudioSourceKind.Image => "\uEB9F",
            StudioSourceKind.Text => "\uE8D2",
            StudioSourceKind.Video => "\uE714",
            _ => "\uE7F4",
        };

        /// <summary>
        /// Labels follow the same mapping as KindIcon, and the default arm covers Monitor.
        /// </summary>
        private static string KindLabel(StudioSourceKind kind) => kind switch
        {
            StudioSourceKind.Window => "Pencere yakalama",
            StudioSourceKind.Image => "Görsel",
            StudioSourceKind.Text => "Metin",
            StudioSourceKind.Video => "Video",
            _ => "Ekran yakalama",
        };

        /// <summary>
        /// The row is a three-column grid: a fixed 22px leading column, a star column for the name,
        /// and an Auto column for the optional trailing control. The selected flag switches the
        /// brushes, the font weight and the border class together.
        /// </summary>
        private Border MakeRow(string leading, string text, bool selected, Control? trailing, bool leadingIsIcon = false)
        {
            var grid = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("22,*,Auto") };

            var icon = new TextBlock
            {
                Text = leading,
                FontSize = leadingIsIcon ? 13 : 11,
                Foreground = Brush(selected ? "AccentBrush" : "TextMutedBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // The icon class is added only when the leading text is a glyph; otherwise it is plain
            // text at size 11.
            if (leadingIsIcon) icon.Classes.Add("icon");

            var label = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = Brush(selected ? "AccentBrush" : "TextPrimaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0),
            };
            Grid.SetColumn(label, 1);

            grid.Children.Add(icon);
            grid.Children.Add(label);

            // With no trailing control, the Auto column stays empty and takes no width.
            if (trailing is not null)
            {
                Grid.SetColumn(trailing, 2);
                grid.Children.Add(trailing);
            }

            return new Border
            {
                Child = grid,
                MinHeight = 30,
                Classes = { selected ? "studio-row-selected" : "studio-row" },
            };
        }

        private bool CanAddSource(StudioScene scene)
        {
            // The limit is inclusive: at MaxSourcesPerScene sources, the add is refused with a
            // status message. Every add handler calls this before it builds a source.
            if (scene.Sources.Count < StudioDocument.MaxSourcesPerScene) return true;
            ShowStatus($"Bir sahnede en fazla {StudioDocument.MaxSourcesPerScene} kaynak olabilir");
            return false;
        }

        private void AddSource(StudioScene scene, StudioSource source, bool onTop)
        {
            // onTop makes the new source the topmost layer; otherwise it becomes the bottom layer.
            if (onTop) scene.Sources.Insert(0, source);
            else scene.Sources.Add(source);

            // The new id is selected before the refreshes so the rebuilt list and properties show
            // the new source.
            _selectedSourceId = source.Id;
            Commit();
            RefreshSources();
            RefreshProperties();
        }

        private void AddMonitorSource_Click(object? sender, RoutedEventArgs e)
        {
            if (ActiveScene is not { } scene || !CanAddSource(scene)) return;
            // ShowCursor falls back to true when there are no settings.
            AddCaptureSource(scene, new StudioSource
            {
                Kind = StudioSourceKind.Monitor,
                Name = "Ekran 1",
                ShowCursor = _settings?.RecordCursor ?? true,
            });
        }

        /// <summary>
        /// Sahnede görünür bir kaynak varsa ekran ve pencere yakalaması üst katmana eklenir
        /// ve otomatik küçültülüp köşeye konur; dikey kanvasta alt yarıyı kırparak doldurur.
        /// </summary>
        private void AddCaptureSource(StudioScene scene, StudioSource source)
        {
            // coversScene is true for an empty scene and also when every source is hidden. In that
            // case the source keeps its default geometry and is appended at the bottom.
            bool coversScene = !scene.Sources.Any(s => s.Visible);
            if (!coversScene)
            {
                var (width, height) = CanvasSize;
                // A portrait canvas places the capture across the full width of the bottom half,
                // cropped to fill. A landscape canvas places it at 0.53 to 0.98 on both axes,
                // which leaves a 0.02 margin at the bottom-right corner.
                if (height > width)
                {
                    (source.X, source.Y, source.Width, source.Height) = (0, 0.5, 1, 0.5);
                    source.CropToFill = true;
                }
                else
                {
                    (source.X, source.Y, source.Width, source.Height) = (0.53, 0.53, 0.45, 0.45);
                }
            }

            // A capture that covers the scene goes underneath; an inset capture goes on top.
            AddSource(scene, source, onTop: !coversScene);
        }

        private void AddWindowSource_Click(object? sender, RoutedEventArgs e)
        {
            if (ActiveScene is not { } scene || !CanAddSource(scene)) return;

            // The enumeration result is kept in _windows. An empty result adds nothing and only
            // shows a status message.
            _windows = WindowEnumerator.GetVisibleWindows();
            if (_windows.Count == 0)
            {
                ShowStatus("Yakalanabilecek açık pencere bulunamadı");
                return;
            }

            // The first enumerated window is always the one used.
            var window = _windows[0];
            AddCaptureSource(scene, new StudioSource
            {
                Kind = StudioSourceKind.Window,
                Name = window.ProcessName,
                WindowTitle = window.Title,
                WindowProcess = window.ProcessName,
                ShowCursor = _settings?.RecordCursor ?? true,
            });
        }

        private async void AddImageSource_Click(object? sender, RoutedEventArgs e)
        {
            if (ActiveScene is not { } scene || !CanAddSource(scene)) return;

            // Dosya diyaloğu ana iş parçacığı tıkanmadan açılır.
            var picked = await PickImageAsync();
            // A null result (for example a cancelled dialog) ends the handler; otherwise the path
            // and the image's pixel size are unpacked.
            if (picked is not var (path, width, height)) return;

            var (canvasWidth, canvasHeight) = CanvasSize;
            const double widthFraction = 0.2;
            // The height fraction keeps the image's aspect ratio in output pixels. For example, a
            // 400x200 image on a 1920x1080 canvas gives 0.2·200/400·1920/1080 ≈ 0.178, which is
            // 384x192 px. The result is capped at 0.9 for tall images.
            var heightFraction = Math.Min(0.9, widthFraction * height / width * canvasWidth / canvasHeight);

            AddSource(scene, new StudioSource
            {
                Kind = StudioSourceKind.Image,
                Name = Path.GetFileNameWithoutExtension(path),
                ImagePath = path,
                X = 1 - widthFraction - MinSize,
                Y = 0.03,
                Width = widthFraction,
                Height = heightFraction,
            }, onTop: true);
        }

        private async void AddVideoSource_Click(object? sender, RoutedEventArgs e)
        {
            if (ActiveScene is not { } scene || !CanAddSource(scene)) return;

            var path = await PickVideoAsync();
            if (path is null) return;

            // No geometry is set here, so the StudioSource defaults decide where the video
            // appears.
            AddSource(scene, new StudioSource
            {
                Kind = StudioSourceKind.Video,
                Name = Path.GetFileNameWithoutExtension(path),
                VideoPath = path,
            }, onTop: true);
        }

        private async Task<string?> PickVideoAsync()
        {
            // The method returns null without a top level, on cancel, for items with no local
            // path, or when VideoFeed.Validate reports a problem. A status message is shown only
            // in the last two cases.
            if (TopLevel.GetTopLevel(this) is not { } top) return null;
            var picked = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Video seç",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Videolar")
                    {
                        // The filter patterns are the entries of VideoFeed.Extensions, each
                        // prefixed with an asterisk.
                        Patterns = VideoFeed.Extensions.Select(x => "*" + x).ToArray(),
                    },
                ],
            });
            if (picked.Count == 0) return null;

            var path = picked[0].TryGetLocalPath();
            // Validate returns null for a usable file and a message otherwise.
            var problem = path is null ? "Video dosyası okunamadı" : VideoFeed.Validate(path);
            if (problem is not null)
            {
                ShowStatus(problem);
                return null;
            }
            return path;
        }

        private async void BrowseVideo_Click(object? sender, RoutedEventArgs e)
        {
            // This applies only when the selected source is a video.
            if (SelectedSource is not { Kind: StudioSourceKind.Video } source) return;

            var path = await PickVideoAsync();
            if (path is null) return;

            source.VideoPath = path;
            Commit();
            RefreshProperties();
        }

        private void VideoFlag_Click(object? sender, RoutedEventArgs e)
        {
            // Both flags are reread from their checkboxes on every call, so one handler serves
            // both boxes.
            if (_loading || SelectedSource is not { Kind: StudioSourceKind.Video } source) return;

            source.VideoLoop = VideoLoopCheck.IsChecked == true;
            source.VideoAudio = VideoAudioCheck.IsChecked == true;
            Commit();
        }

        private void FillChroma(StudioSource source)
        {
            // The options panel is disabled and dimmed while keying is off.
            ChromaCheck.IsChecked = source.ChromaKey;
            ChromaOptions.IsEnabled = source.ChromaKey;
            ChromaOptions.Opacity = source.ChromaKey ? 1 : 0.5;

            ChromaColorBox.Text = source.ChromaColor;
            // TryParseColor's result is ignored, and the swatch is built from whatever rgb holds.
            // The shifts split 0xRRGGBB into bytes; for example, 0x00FF00 gives 0, 255, 0.
            StudioDocument.TryParseColor(source.ChromaColor, out var rgb);
            ChromaSwatch.Background = new SolidColorBrush(Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)));

            ChromaSimilaritySlider.Value = source.ChromaSimilarity;
            ChromaSmoothnessSlider.Value = source.ChromaSmoothness;
            ChromaSpillSlider.Value = source.ChromaSpill;
            ChromaSimilarityText.Text = source.ChromaSimilarity.ToString();
            ChromaSmoothnessText.Text = source.ChromaSmoothness.ToString();
            ChromaSpillText.Text = source.ChromaSpill.ToString();

            UpdatePickButton();
        }

        /// <summary>
        /// Chroma keying is offered only for image and video sources.
        /// </summary>
        private static bool SupportsChroma(StudioSource source) =>
            source.Kind is StudioSourceKind.Image or StudioSourceKind.Video;

        private void Chroma_Click(object? sender, RoutedEventArgs e)
        {
            if (_loading || SelectedSource is not { } source || !SupportsChroma(source)) return;

            source.ChromaKey = ChromaCheck.IsChecked == true;
            Commit();
            // The refresh reruns the fill so the options panel's enabled state follows the
            // checkbox.
            RefreshProperties();
        }

        private void ChromaColor_LostFocus(object? sender, RoutedEventArgs e) => ApplyChromaColor();

        private void ApplyChromaColor()
        {
            if (_loading || SelectedSource is not { } source || !SupportsChroma(source)) return;

            // The input is normalized: trimmed, uppercased and prefixed with '#'. For example, "
            // 00ff00" becomes "#00FF00".
            var text = (ChromaColorBox.Text ?? "").Trim().ToUpperInvariant();
            if (!text.StartsWith('#')) text = "#" + text;

            if (!StudioDocument.TryParseColor(text, out _))
            {
                ShowStatus("Renk #RRGGBB biçiminde olmalı (örn. #00FF00)");
                // On invalid input, the refresh rewrites the box with the stored color, which
                // discards the bad text.
                RefreshProperties();
                return;
            }

            source.ChromaColor = text;
            Commit();
            RefreshProperties();
        }

        private void ChromaPreset_Click(object? sender, RoutedEventArgs e)
        {
            if (SelectedSource is not { } source || !SupportsChroma(source)) return;
            // The preset color comes from the button's Tag. Choosing a preset also turns keying
            // on.
            if (sender is not Button { Tag: string color }) return;

            source.ChromaColor = color;
            source.ChromaKey = true;
            Commit();
            RefreshProperties();
        }

        private void ChromaPick_Click(object? sender, RoutedEventArgs e)
        {
            if (SelectedSource is not { } source || !SupportsChroma(source)) return;

            // The button toggles pick mode, so a second click cancels it.
            _pickingColor = !_pickingColor;
            UpdatePickButton();
            if (_pickingColor) ShowStatus("Önizlemede, kaynağın kaldırılacak arka plan rengine tıklayın");
        }

        private void UpdatePickButton()
        {
            ChromaPickText.Text = _pickingColor ? "Tıklayın…" : "Pipet";
            // Clearing first replaces the whole class list, so only one of primary or ghost
            // applies.
            ChromaPickButton.Classes.Clear();
            ChromaPickButton.Classes.Add(_pickingColor ? "primary" : "ghost");
            ChromaPickButton.Padding = new Thickness(8, 4);
        }

        private void OnChromaSliderChanged()
        {
            if (_loading || SelectedSource is not { } source || !SupportsChroma(source)) return;

            // All three sliders are read on any change and rounded to whole numbers.
            source.ChromaSimilarity = (int)Math.Round(ChromaSimilaritySlider.Value);
            source.ChromaSmoothness = (int)Math.Round(ChromaSmoothnessSlider.Value);
            source.ChromaSpill = (int)Math.Round(ChromaSpillSlider.Value);
            ChromaSimilarityText.Text = source.ChromaSimilarity.ToString();
            ChromaSmoothnessText.Text = source.ChromaSmoothness.ToString();
            ChromaSpillText.Text = source.ChromaSpill.ToString();
            Commit();
        }

        private async Task PickColorAtAsync(Point point)
        {
            // Pick mode ends before any check, so it is cleared even when sampling fails.
            _pickingColor = false;
            UpdatePickButton();

            if (SelectedSource is not { } source || !SupportsChroma(source) || _studio?.Engine is not { } engine)
                return;

            // The click point is converted to normalized coordinates, and the engine samples the
            // selected source there; a null result means no colour was obtained.
            var normalized = ToNormalized(point);
            var color = await engine.SampleSourceColorAsync(source.Id, normalized.X, normalized.Y);
            if (color is not { } rgb)
            {
                ShowStatus("Renk alınamadı: seçili kaynağın görünen kısmına tıklayın");
                return;
            }

            // X6 formats six uppercase hex digits; for example, 0x00FF00 gives "#00FF00".
            source.ChromaColor = $"#{rgb:X6}";
            source.ChromaKey = true;
            Commit();
            RefreshProperties();
            ShowStatus("Anahtar renk " + source.ChromaColor + " olarak ayarlandı");
        }

        private void AddTextSource_Click(object? sender, RoutedEventArgs e)
        {
            if (ActiveScene is not { } scene || !CanAddSource(scene)) return;

            var source = new StudioSource
            {
                Kind = StudioSourceKind.Text,
                Name = "Metin",
                Text = "Canlı yayın",
                FontSize = 48,
                X = 0.03, Y = 0.85,
            };
            // The text is sized before it is added, so its first frame already fits the text.
            FitTextToContent(source);
            AddSource(scene, source, onTop: true);
        }

        /// <summary>
        /// Metin kaynağını içeriğine göre boyutlandırır.
        /// </summary>
        private void FitTextToContent(StudioSource source)
        {
            var (width, height) = CanvasSize;
            // If MeasureText returns no size, the source keeps its default size. Otherwise the
            // pixels become fractions clamped to [MinSize, 1]; for example, 480px on a 1920-wide
            // canvas gives 0.25.
            if (StudioCompositor.MeasureText(source, height) is var (pixelWidth, pixelHeight))
            {
                source.Width = Math.Clamp((double)pixelWidth / width, MinSize, 1);
                source.Height = Math.Clamp((double)pixelHeight / height, MinSize, 1);
            }
        }

        private void DeleteSource_Click(object? sender, RoutedEventArgs e)
        {
            if (ActiveScene is not { } scene || SelectedSource is not { } source) return;

            // The index is taken before removal so the selection can move to the source that
            // slides into that slot. Deleting index 2 of 3 gives Clamp(2, 0, 1) = 1; an emptied
            // scene clears the selection.
            var index = scene.Sources.IndexOf(source);
            scene.Sources.Remove(source);
            _selectedSourceId = scene.Sources.Count > 0
                ? scene.Sources[Math.Clamp(index, 0, scene.Sources.Count - 1)].Id
                : null;

            Commit();
            RefreshSources();
            RefreshProperties();
        }

        private void SourceUp_Click(object? sender, RoutedEventArgs e)
        {
            if (SelectedSource is { } source) MoveSource(source, -1);
        }

        private void SourceDown_Click(object? sender, RoutedEventArgs e)
        {
            if (SelectedSource is { } source) MoveSource(source, 1);
        }

        private void MoveSource(StudioSource source, int delta)
        {
            if (ActiveScene is not { } scene) return;
            var index = scene.Sources.IndexOf(source);
            var target = index + delta;
            // Moving past either end only shows a status message; delta -1 moves toward index 0,
            // the front.
            if (index < 0 || target < 0 || target >= scene.Sources.Count)
            {
                ShowStatus(delta < 0 ? "Bu kaynak zaten en üstte" : "Bu kaynak zaten en altta");
                return;
            }

            (scene.Sources[index], scene.Sources[target]) = (scene.Sources[target], scene.Sources[index]);
            Commit();
            RefreshSources();
        }

        private void MoveSourceToEnd(StudioSource source, bool front)
        {
            if (ActiveScene is not { } scene) return;
            var index = scene.Sources.IndexOf(source);
            if (index < 0) return;

            // Removing before inserting keeps exactly one entry for the source.
            scene.Sources.RemoveAt(index);
            if (front) scene.Sources.Insert(0, source);
            else scene.Sources.Add(source);

            Commit();
            RefreshSources();
        }

        private void SelectSource(StudioSource source)
        {
            // Reselecting the current source skips the rebuild.
            if (source.Id == _selectedSourceId) return;
            _selectedSourceId = source.Id;
            RefreshSources();
            RefreshProperties();
        }

        /// <summary>
        /// Each menu action closes over this source, not over the current selection.
        /// </summary>
        private List<Control> LayerMenuItems(StudioSource source) =>
        [
            LayerItem("En öne getir", () => MoveSourceToEnd(source, front: true)),
            LayerItem("Bir öne getir", () => MoveSource(source, -1)),
            LayerItem("Bir arkaya gönder", () => MoveSource(source, 1)),
            LayerItem("En arkaya gönder", () => MoveSourceToEnd(source, front: false)),
            new Separator(),
            LayerItem("Üst yarıya yerleştir", () => SourcePreset(source, 0.525, 0.47)),
            LayerItem("Alt yarıya yerleştir", () => SourcePreset(source, 0.525, 1)),
            LayerItem("Tam ekran", () => SourcePreset(source, 1, 1)),
        ];

        private static Control LayerItem(string header, Action onClick)
        {
            var item = new MenuItem { Header = header };
            // The click handler just runs the action it was given.
            item.Click += (_, _) => onClick();
            return item;
        }

        /// <summary>
        /// Full width, <paramref name="height"/> tall, with the bottom edge at <paramref name="bottom"/>
        /// (fractions of the output).
        /// </summary>
        private void SourcePreset(StudioSource source, double height, double bottom)
        {
            (source.X, source.Y, source.Width, source.Height) = (0, bottom - height, 1, height);
            // The new geometry is committed. For example, the lower-half preset (0.525, 1) gives Y
            // = 0.475, and full screen (1, 1) gives Y = 0.
            Commit();
            RefreshProperties();
        }
    }
