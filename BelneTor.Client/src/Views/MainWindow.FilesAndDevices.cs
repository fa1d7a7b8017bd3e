/*
 * Sends files and clipboard content to connected sessions, and rebuilds the saved-device and
 * home-page lists. A file send runs in this order: a picker, a size check against the feature
 * gate, then one send per target session, each of which opens a transfer window. That window is
 * stored under the ticket's key, so the progress and completion callbacks can later find it on the
 * UI thread. Clipboard text and images go without awaiting to the host sessions and the viewer
 * session that carry the Clipboard permission. The list pages are cleared and rebuilt from
 * _deviceManager and _sessionHistory on each refresh, using the shared icon, empty-state and row
 * helpers at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Threading;
using BelneTor.Client.Services;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;
using BelneTor.Core.Services;
using BelneTor.Capture;
using BelneTor.Input;
using BelneTor.Network;

namespace BelneTor.Client.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Lets the user pick one file and starts a separate send to each session in targets. It
        /// returns without a message when there is no top level, no pick, or no usable path. The
        /// empty-target check comes after the picker, so the dialog still opens when targets is
        /// empty.
        /// </summary>
        private async Task PickAndSendFileAsync(IReadOnlyList<RemoteSession> targets)
        {
            // The storage provider is reached through the top level, so without one no picker can
            // be shown.
            TopLevel? topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
            {
                return;
            }

            IStorageProvider storage = topLevel.StorageProvider;
            FilePickerOpenOptions options = new()
            {
                Title = "Gönderilecek Dosyayı Seçin",
                AllowMultiple = false
            };

            IReadOnlyList<IStorageFile> selected = await storage.OpenFilePickerAsync(options);
            if (selected.Count == 0)
            {
                return;
            }

            // A picked item may have no local file-system path, and the file may be gone by now.
            // Both cases are dropped here.
            string? sourcePath = selected[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(sourcePath) || !System.IO.File.Exists(sourcePath))
            {
                return;
            }

            // Prefers the id assigned through signaling and falls back to the locally held id.
            string localDeviceId = _signaling.DeviceId ?? _localDeviceId;
            if (targets.Count == 0)
            {
                AddLog("Dosya gönderilecek bağlı cihaz yok");
                return;
            }

            // Rounds the byte length up to whole MiB: 1 byte gives 1, 1,048,576 gives 1, 1,048,577
            // gives 2, and an empty file gives 0.
            long sizeMb = (new FileInfo(sourcePath).Length + 1024L * 1024L - 1) / (1024L * 1024L);
            if (!_featureGate.CanTransferFile(sizeMb))
            {
                // MaxTransferMB divided by 1024 is shown as GB with at most one decimal digit, so
                // 2048 shows as 2 and 1536 as 1.5.
                string fileLimitMessage = $"Bu planda dosya başına en fazla {_featureGate.Features.MaxTransferMB / 1024.0:0.#} GB gönderilebilir. Pro ile sınırsız.";
                AddLog(fileLimitMessage);
                // The same notice also goes to the viewer window when one is open.
                _viewerWindow?.ShowNotice(fileLimitMessage);
                return;
            }

            // Sessions are sent to one after another, and each send is awaited before the next
            // starts. A failure of one of the listed kinds is logged and the loop moves on; any
            // other exception type ends the loop and propagates.
            foreach (RemoteSession session in targets)
            {
                try
                {
                    OutgoingFileTicket ticket = await _fileTransfer.SendFileAsync(session.Connection, sourcePath, localDeviceId);
                    // ticket.LocalKey is the key under which the transfer window is stored.
                    // OnFileTransferProgress and OnFileTransferCompleted look the window up by
                    // that same key.
                    ShowTransferWindow(ticket.LocalKey, ticket.FileName, ticket.FileSize, isSending: true);
                    AddLog("Dosya gönderimi başlatıldı: " + ticket.FileName + " -> " + FormatDeviceId(session.PeerId));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException or InvalidOperationException)
                {
                    AddLog("Dosya gönderme hatası: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Forwards copied text to every host session and to the viewer session, but only those
        /// whose permissions include the Clipboard flag.
        /// </summary>
        private void OnLocalClipboardChanged(string text)
        {
            string localDeviceId = _signaling.DeviceId ?? _localDeviceId;

            foreach (RemoteSession session in _hostSessions.Values)
            {
                // The Clipboard permission must be set. A session without it is
                // skipped.
                if (!((session.Permissions & ConnectionPermissions.Clipboard) == ConnectionPermissions.Clipboard))
                {
                    continue;
                }
                // The send task is discarded, not awaited, so its outcome is not observed here and
                // the loop does not wait on slow peers.
                _ = session.SendClipboardAsync(text, localDeviceId);
            }

            if (_viewerSession is not null)
            {
                if ((_viewerSession.Permissions & ConnectionPermissions.Clipboard) == ConnectionPermissions.Clipboard)
                {
                    _ = _viewerSession.SendClipboardAsync(text, localDeviceId);
                }
            }
        }

        /// <summary>
        /// Same permission filter as the text path, but each send goes through
        /// SendClipboardImageQuietlyAsync, so the listed failures are swallowed there.
        /// </summary>
        private void OnLocalClipboardImage(ClipboardImage image)
        {
            string localDeviceId = _signaling.DeviceId ?? _localDeviceId;

            foreach (RemoteSession session in _hostSessions.Values)
            {
                if (!((session.Permissions & ConnectionPermissions.Clipboard) == ConnectionPermissions.Clipboard))
                {
                    continue;
                }
                _ = SendClipboardImageQuietlyAsync(session, image, localDeviceId);
            }

            if (_viewerSession is not null
                && (_viewerSession.Permissions & ConnectionPermissions.Clipboard) == ConnectionPermissions.Clipboard)
            {
                _ = SendClipboardImageQuietlyAsync(_viewerSession, image, localDeviceId);
            }
        }

        /// <summary>
        /// Awaits the image send and logs its dimensions on success. The listed exception types are
        /// ignored without a log. Any other exception faults the returned task, and the callers
        /// discard that task.
        /// </summary>
        private async Task SendClipboardImageQuietlyAsync(RemoteSession session, ClipboardImage image, string localDeviceId)
        {
            try
            {
                await session.SendClipboardImageAsync(image.Png, image.Width, image.Height, localDeviceId);
                // AddLog touches UI state, so it is posted to the UI thread rather than run
                // wherever this continuation resumes.
                Dispatcher.UIThread.Post(() => AddLog($"Kopyalanan resim gönderildi ({image.Width}×{image.Height})"));
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Moves the update onto the UI thread. Progress for an id that has no window in
        /// _transferWindows is ignored.
        /// </summary>
        private void OnFileTransferProgress(string transferId, double percent)
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_transferWindows.TryGetValue(transferId, out FileTransferWindow? window))
                {
                    window.UpdateProgress(percent);
                }
            });
        }

        /// <summary>
        /// A key starting with "in:" marks an incoming transfer. message carries the failure reason
        /// on failure. For a successful incoming transfer it is appended after the verified text.
        /// For a successful outgoing transfer, a null message selects the receiver-verified text.
        /// </summary>
        private void OnFileTransferCompleted(string key, bool success, string? message)
        {
            Dispatcher.UIThread.Post(() =>
            {
                bool isIncoming = key.StartsWith("in:", StringComparison.Ordinal);
                if (_transferWindows.TryGetValue(key, out FileTransferWindow? window))
                {
                    // The window only gets the message on failure; on success it is passed null.
                    window.SetCompleted(success, success ? null : message);
                }

                if (!success)
                {
                    AddLog("Dosya transferi başarısız: " + message);
                }
                else if (isIncoming)
                {
                    AddLog("Dosya alındı ve SHA-256 doğrulandı: " + message);
                }
                else
                {
                    AddLog(message is null ? "Dosya gönderildi, alıcı doğruladı (SHA-256)" : "Dosya gönderildi: " + message);
                }
            });
        }
        /// <summary>
        /// Rebuilds the device list from scratch. A blank or whitespace-only query lists
        /// everything; otherwise the trimmed query goes to Search. With no results, a single
        /// placeholder text replaces the rows.
        /// </summary>
        private void RefreshDevicesPage()
        {
            string query = (DeviceSearchInput.Text ?? "").Trim();
            IReadOnlyList<SavedDevice> items = string.IsNullOrEmpty(query)
                ? _deviceManager.GetAll()
                : _deviceManager.Search(query);

            DeviceListPanel.Children.Clear();
            if (items.Count == 0)
            {
                DeviceListPanel.Children.Add(new TextBlock
                {
                    Text = "Henüz kayıtlı cihaz yok",
                    FontSize = 12,
                    Foreground = FindBrush("TextMutedBrush"),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 30)
                });
                return;
            }

            foreach (SavedDevice item in items)
            {
                // Row: [status][alias][id][last used][actions]
                Border rowBorder = new()
                {
                    Padding = new Thickness(16, 10),
                    BorderBrush = FindBrush("BorderBrushRes"),
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };

                // Column widths 32,*,140,140,140 match the five cells below: status dot, alias,
                // id, last connection and actions. The alias column takes the remaining width.
                Grid rowGrid = new()
                {
                    ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("32,*,140,140,140")
                };

                // The dot always uses the muted brush; no online state is worked out here.
                Avalonia.Controls.Shapes.Ellipse dot = new()
                {
                    Width = 8, Height = 8,
                    Fill = FindBrush("TextMutedBrush"),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
                };
                Grid.SetColumn(dot, 0);

                TextBlock aliasText = new()
                {
                    Text = string.IsNullOrWhiteSpace(item.Alias) ? "Cihaz" : item.Alias,
                    FontSize = 12,
                    Foreground = FindBrush("TextPrimaryBrush"),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                Grid.SetColumn(aliasText, 1);

                TextBlock idText = new()
                {
                    Text = FormatDeviceId(item.DeviceId),
                    FontSize = 11,
                    FontFamily = new Avalonia.Media.FontFamily("Cascadia Mono,Consolas,Courier New"),
                    Foreground = FindBrush("TextSecondaryBrush"),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                Grid.SetColumn(idText, 2);

                // The last connection is stored in UTC, converted to local time and shown as
                // dd.MM.yyyy HH:mm, or as a dash when the device has never connected.
                TextBlock lastText = new()
                {
                    Text = item.LastConnectedUtc.HasValue
                        ? item.LastConnectedUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                        : "—",
                    FontSize = 11,
                    Foreground = FindBrush("TextSecondaryBrush"),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                Grid.SetColumn(lastText, 3);

                StackPanel actionsPanel = new()
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 4,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };

                // The Connect and Delete handlers of this row close over this row's device id.
                string capturedId = item.DeviceId;
                Button loginBtn = new() { Content = "Bağlan", Classes = { "ghost" }, FontSize = 11 };
                loginBtn.Click += (_, _) => ConnectToSavedDevice(capturedId);

                // The WoL button appears only when a MAC address is recorded. Because it is added
                // to the panel first, it sits before Connect and Delete.
                if (!string.IsNullOrEmpty(item.MacAddress))
                {
                    string capturedMac = item.MacAddress;
                    Button wolBtn = new() { Content = "WoL", Classes = { "ghost" }, FontSize = 11 };
                    wolBtn.Click += async (_, _) =>
                    {
                        // The handler is an async lambda, so the send result is logged after it
                        // completes, whichever way it ends.
                        bool sent = await WakeOnLanService.SendMagicPacketAsync(capturedMac);
                        AddLog(sent ? "WoL paketi gönderildi: " + capturedMac : "WoL paketi gönderilemedi: " + capturedMac);
                    };
                    actionsPanel.Children.Add(wolBtn);
                }

                Button deleteBtn = new() { Content = "Sil", Classes = { "ghost" }, FontSize = 11 };
                deleteBtn.Click += (_, _) => RemoveDevice_Click(capturedId);

                actionsPanel.Children.Add(loginBtn);
                actionsPanel.Children.Add(deleteBtn);
                Grid.SetColumn(actionsPanel, 4);

                rowGrid.Children.Add(dot);
                rowGrid.Children.Add(aliasText);
                rowGrid.Children.Add(idText);
                rowGrid.Children.Add(lastText);
                rowGrid.Children.Add(actionsPanel);

                rowBorder.Child = rowGrid;
                DeviceListPanel.Children.Add(rowBorder);
            }
        }

        /// <summary>
        /// Refills the combo with display labels in GetAll order. Removing the handler before
        /// adding it keeps exactly one subscription, however often this refresh runs.
        /// </summary>
        private void RefreshSavedDevicesCombo()
        {
            SavedDevicesCombo.Items.Clear();
            foreach (SavedDevice device in _deviceManager.GetAll())
            {
                SavedDevicesCombo.Items.Add(device.DisplayLabel);
            }
            SavedDevicesCombo.SelectionChanged -= SavedDevicesCombo_Changed;
            SavedDevicesCombo.SelectionChanged += SavedDevicesCombo_Changed;
        }

        /// <summary>
        /// Maps the selected position back to a device through a fresh GetAll, so it relies on that
        /// order still matching the labels in the combo. The bounds check drops an index when the
        /// list has since shrunk.
        /// </summary>
        private void SavedDevicesCombo_Changed(object? sender, SelectionChangedEventArgs e)
        {
            int index = SavedDevicesCombo.SelectedIndex;
            if (index < 0)
            {
                return;
            }
            var devices = _deviceManager.GetAll();
            if (index < devices.Count)
            {
                RemoteIdInput.Text = FormatDeviceId(devices[index].DeviceId);
                // Clearing the selection lets the same entry be picked again later. It also raises
                // SelectionChanged once more, and that call stops at the index < 0 check.
                SavedDevicesCombo.SelectedIndex = -1;
            }
        }

        /// <summary>
        /// Fills three home-page areas: up to 3 history entries, up to 4 saved devices, and up to 4
        /// chips of device ids from outgoing sessions. Each area shows an empty-state element when
        /// it has nothing to list.
        /// </summary>
        private void RefreshHomePage()
        {
            List<SessionHistoryEntry> recentHistory = _sessionHistory.GetAll().Take(3).ToList();
            HomeRecentList.Children.Clear();
            if (recentHistory.Count == 0)
            {
                HomeRecentList.Children.Add(BuildEmptyState("\uE81C", "Henüz oturum yok", "Her bağlantı denemesi sonucuyla birlikte burada listelenir."));
            }
            else
            {
                foreach (SessionHistoryEntry entry in recentHistory)
                {
                    HomeRecentList.Children.Add(BuildRecentSessionRow(entry));
                }
            }

            List<SavedDevice> topDevices = _deviceManager.GetAll().Take(4).ToList();
            HomeFavoritesList.Children.Clear();
            if (topDevices.Count == 0)
            {
                HomeFavoritesList.Children.Add(BuildEmptyState("\uE772", "Kayıtlı cihaz yok", "Sık bağlandığın bilgisayarları kaydet, tek tıkla bağlan."));
            }
            else
            {
                foreach (SavedDevice device in topDevices)
                {
                    HomeFavoritesList.Children.Add(BuildSavedDeviceRow(device));
                }
            }

            // Distinct runs before Take, so repeats do not use up slots. With outgoing ids A, A,
            // B, C, D, E in history order, the chips are A, B, C, D.
            var recentIds = _sessionHistory.GetAll()
                .Where(e => e.Direction == SessionDirection.Outgoing)
                .Select(e => e.DeviceId)
                .Distinct()
                .Take(4)
                .ToList();

            RecentChipsPanel.Children.Clear();
            if (recentIds.Count == 0)
            {
                RecentChipsPanel.Children.Add(new TextBlock
                {
                    Text = "Bağlandığın cihazlar burada görünür.",
                    FontSize = 12,
                    Foreground = FindBrush("TextMutedBrush")
                });
            }
            else
            {
                foreach (string id in recentIds)
                {
                    // Each chip's click handler and tooltip use this iteration's id.
                    string capturedId = id;
                    Button chip = new() { Classes = { "chip" } };
                    StackPanel content = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
                    content.Children.Add(IconText("\uE81C", 12, "TextMutedBrush"));
                    content.Children.Add(new TextBlock { Text = FormatDeviceId(capturedId), FontFamily = MonoFontFamily, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
                    chip.Content = content;
                    ToolTip.SetTip(chip, FormatDeviceId(capturedId) + " kimliğini bağlan alanına yaz");
                    chip.Click += (_, _) => FillConnectInput(capturedId);
                    RecentChipsPanel.Children.Add(chip);
                }
            }
        }
        /// <summary>
        /// Both font properties look the resource up on every access and fall back to the default
        /// font when the key is missing or is not a FontFamily.
        /// </summary>
        private FontFamily IconFontFamily =>
            this.FindResource("IconFont") as FontFamily ?? FontFamily.Default;

        private FontFamily MonoFontFamily =>
            this.FindResource("MonoFont") as FontFamily ?? FontFamily.Default;

        /// <summary>
        /// Builds a vertically centred glyph text block in the icon font with the given size and
        /// brush resource.
        /// </summary>
        private Avalonia.Controls.TextBlock IconText(string glyph, double size, string brushKey) =>
            new()
            {
                Text = glyph,
                FontFamily = IconFontFamily,
                FontSize = size,
                Foreground = FindBrush(brushKey),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };

        /// <summary>
        /// Bir geçmiş/anlık cihaz kimliğini bağlantı kutusuna yazar ve odak verir (tek tıkla tekrar bağlanma).
        /// </summary>
        private void FillConnectInput(string deviceId)
        {
            RemoteIdInput.Text = FormatDeviceId(deviceId);
            RemoteIdInput.Focus();
            // Moves the caret to the end of the formatted id; a null text gives position 0.
            RemoteIdInput.CaretIndex = RemoteIdInput.Text?.Length ?? 0;
        }

        /// <summary>
        /// Builds a centred placeholder: a large muted glyph, a semi-bold title, and a subtitle
        /// that wraps within the available width.
        /// </summary>
        private Control BuildEmptyState(string glyph, string title, string subtitle)
        {
            StackPanel panel = new()
            {
                Margin = new Thickness(16, 28),
                Spacing = 4,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            panel.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = IconFontFamily,
                FontSize = 24,
                Foreground = FindBrush("TextMutedBrush"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 6, 0, 0),
                Foreground = FindBrush("TextPrimaryBrush"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 12,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = FindBrush("TextSecondaryBrush"),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center
            });
            return panel;
        }

        /// <summary>
        /// Liste satırları/rozetler için yumuşak arka planlı küçük ikon karesi (Fluent "tile" deseni).
        /// </summary>
        private Border BuildIconTile(string glyph, string backgroundKey, string foregroundKey) =>
            new()
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(7),
                Background = FindBrush(backgroundKey),
                BorderBrush = FindBrush("BorderBrushRes"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = glyph,
                    FontFamily = IconFontFamily,
                    FontSize = 15,
                    Foreground = FindBrush(foregroundKey),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                }
            };

        /// <summary>
        /// Gives content the same padding and bottom border as the rows built in
        /// RefreshDevicesPage, so rows from either helper line up in one list.
        /// </summary>
        private Avalonia.Controls.Border WrapListRow(Control content) =>
            new()
            {
                Padding = new Thickness(16, 10),
                BorderBrush = FindBrush("BorderBrushRes"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = content
            };
    }
}
