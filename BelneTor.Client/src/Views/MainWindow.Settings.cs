/*
 * Builds and drives several pages of the main window: the recent-session list, the settings tabs,
 * the recording output settings, the access settings, device management, session teardown, the
 * build status list and the standalone recording buttons. Values are read from `_settings`,
 * `_sessionHistory` and `_deviceManager`, edited through controls, written back, and persisted
 * with `Save()` straight away. Lists are rebuilt by clearing a panel's children and adding freshly
 * created controls. The flags `_outputSettingsLoading`, `_saving` and `_recBusy` are shared state
 * that stop event handlers from acting while a load or an async operation is still in progress.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using BelneTor.Capture;
using BelneTor.Core;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Models;
using BelneTor.Input;
using BelneTor.Client.Services;
using BelneTor.Core.Security;
using BelneTor.Client;
using BelneTor.Network;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace BelneTor.Client.Views;

public partial class MainWindow : Window
{
    #region Recent Page

    /// <summary>
    /// Rebuilds the list from scratch on every call by clearing the panel and adding one row per
    /// entry, in the order `GetAll` returns them. Calling it again after the history changes is
    /// therefore enough to resync the page.
    /// </summary>
    private void RefreshRecentPage()
    {
        var history = _sessionHistory.GetAll();

        RecentListPanel.Children.Clear();

        // An empty history shows a single centred placeholder and returns before any rows are
        // built.
        if (history.Count == 0)
        {
            RecentListPanel.Children.Add(new TextBlock
            {
                Text = "Henüz oturum kaydı yok",
                FontSize = 12,
                Foreground = FindBrush("TextMutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 30),
            });
            return;
        }

        foreach (var entry in history)
        {
            // Any direction other than Incoming is shown with the outgoing arrow and the "Giden"
            // label.
            var dirIcon = entry.Direction == SessionDirection.Incoming ? "←" : "→";
            var dirLabel = entry.Direction == SessionDirection.Incoming ? "Gelen" : "Giden";

            var border = new Border
            {
                Padding = new Thickness(16, 10),
                BorderBrush = FindBrush("BorderBrushRes"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };

            // The first column is star-sized for the name, followed by fixed widths for the ID,
            // start time, duration and result badge. The `Grid.SetColumn` indices 0 to 4 below
            // must match this order.
            var gridPanel = new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse("*,140,120,100,100"),
            };

            // A null DeviceName falls back to the generic "Cihaz" label.
            var nameText = new TextBlock
            {
                Text = $"{dirIcon} {dirLabel}: {entry.DeviceName ?? "Cihaz"}",
                FontSize = 12,
                Foreground = FindBrush("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(nameText, 0);

            var idText = new TextBlock
            {
                Text = FormatDeviceId(entry.DeviceId),
                FontSize = 11,
                Foreground = FindBrush("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(idText, 1);

            // The start time is stored in UTC and shown in local time as day.month hour:minute,
            // without a year.
            var timeText = new TextBlock
            {
                Text = entry.StartedAtUtc.ToLocalTime().ToString("dd.MM HH:mm"),
                FontSize = 11,
                Foreground = FindBrush("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(timeText, 2);

            // Duration
            var durationStr = "-";
            // A duration is computed only once an end time exists. Examples: 1h 5m 30s gives
            // TotalHours 1.09, shown as "1s 5dk". 2m 10s gives "2dk 10sn". 45s gives "45sn". Hours
            // are not wrapped at 24, because TotalHours is cast directly.
            if (entry.EndedAtUtc != null)
            {
                var dur = entry.EndedAtUtc.Value - entry.StartedAtUtc;
                durationStr = dur.TotalHours >= 1 ? $"{(int)dur.TotalHours}s {dur.Minutes}dk" :
                              dur.TotalMinutes >= 1 ? $"{(int)dur.TotalMinutes}dk {dur.Seconds}sn" :
                              $"{(int)dur.TotalSeconds}sn";
            }
            else if (entry.Result == SessionResult.Active)
            {
                // An open entry still marked Active shows "Aktif". An open entry with any other
                // result keeps "-".
                durationStr = "Aktif";
            }
            var durationText = new TextBlock
            {
                Text = durationStr,
                FontSize = 11,
                Foreground = FindBrush("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(durationText, 3);

            // Maps each result to a label and a brush resource key. Enum values not listed fall
            // back to the muted "Bilinmiyor".
            var (resultLabel, resultBrush) = entry.Result switch
            {
                SessionResult.Active => ("Aktif", "SuccessBrush"),
                SessionResult.Completed => ("Tamamlandı", "SuccessBrush"),
                SessionResult.Rejected => ("Reddedildi", "WarningBrush"),
                SessionResult.Failed => ("Başarısız", "DangerBrush"),
                _ => ("Bilinmiyor", "TextMutedBrush"),
            };
            var resultBadge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 2),
                Background = FindBrush(resultBrush),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = resultLabel,
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                },
            };
            Grid.SetColumn(resultBadge, 4);

            // Each child's column comes from its `SetColumn` call, so the add order only affects
            // drawing order.
            gridPanel.Children.Add(nameText);
            gridPanel.Children.Add(idText);
            gridPanel.Children.Add(timeText);
            gridPanel.Children.Add(durationText);
            gridPanel.Children.Add(resultBadge);

            border.Child = gridPanel;
            RecentListPanel.Children.Add(border);
        }
    }

    #endregion

    #region Settings Page

    /// <summary>
    /// Tab buttons carry their tab key in Tag. A sender without a string Tag is ignored.
    /// </summary>
    private void SettingsTab_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string tab)
            SwitchSettingsTab(tab);
    }

    private void SwitchSettingsTab(string tab)
    {
        // Set first, because `SetSettingsTabClass` compares each button against this field. An
        // unknown key hides every panel and marks no button as active.
        _settingsTab = tab;

        SettingsAppearancePanel.IsVisible = tab == "appearance";
        SettingsSecurityPanel.IsVisible = tab == "security";
        SettingsConnectionPanel.IsVisible = tab == "connection";
        SettingsOutputPanel.IsVisible = tab == "output";
        SettingsStreamPanel.IsVisible = tab == "stream";
        SettingsLicensePanel.IsVisible = tab == "license";
        SettingsAboutPanel.IsVisible = tab == "about";

        SetSettingsTabClass(SettingsTabAppearance, "appearance");
        SetSettingsTabClass(SettingsTabSecurity, "security");
        SetSettingsTabClass(SettingsTabConnection, "connection");
        SetSettingsTabClass(SettingsTabOutput, "output");
        SetSettingsTabClass(SettingsTabStream, "stream");
        SetSettingsTabClass(SettingsTabLicense, "license");
        SetSettingsTabClass(SettingsTabAbout, "about");

        // Only these four tabs reload their content on each switch. The other tabs show whatever
        // their controls already hold.
        if (tab == "security") RefreshSecurityEvents();
        if (tab == "output") RefreshOutputSettings();
        if (tab == "stream") SettingsStreamPanel.Load();
        if (tab == "license") RefreshLicenseSettings();
    }

    private void SetSettingsTabClass(Button btn, string tab)
    {
        // Classes are cleared before adding, so a button never carries both nav-active and
        // nav-item.
        btn.Classes.Clear();
        btn.Classes.Add(_settingsTab == tab ? "nav-active" : "nav-item");
    }

    #endregion

    #region Output / Recording Settings

    private void RefreshOutputSettings()
    {
        // Raised for the whole refresh so that the SelectionChanged events fired by the
        // programmatic selections below return early in `OutputSetting_Changed`, instead of
        // writing half-loaded values back and saving them.
        _outputSettingsLoading = true;

        RecPathTextBox.Text = _settings.RecordingPath;

        SelectComboByTag(OutputFormatCombo, _settings.RecordingFormat);
        SelectComboByTag(OutputQualityCombo, _settings.RecordingQuality);
        SelectComboByTag(OutputVideoCodecCombo, _settings.VideoCodec);
        // The bitrate is stored as an int but matched against the string tags, so it is converted
        // here.
        SelectComboByTag(OutputBitrateCombo, _settings.VideoBitrate.ToString());

        // FPS varyantları: monitör tarama hızına kadar geniş liste
        var maxRefreshRate = ScreenCaptureFactory.GetMonitors()
            .Select(m => m.RefreshRate)
            .DefaultIfEmpty(0)
            .Max();
        // `maxRefreshRate` is the highest refresh rate across all monitors, or 0 when none are
        // reported, in which case every high-refresh option is left out. Passing `VideoCap.MaxFps`
        // lets entries above the plan limit be badged.
        PopulateFpsCombo(OutputFpsCombo, maxRefreshRate, _settings.RecordingFps,
            _featureGate.VideoCap.MaxFps);

        // A non-null path means a recorder binary was found. Null switches the status to a warning
        // and relabels the button as a download.
        var ffmpegPath = FfmpegRecorder.FindFfmpeg();
        if (ffmpegPath is not null)
        {
            FfmpegStatusText.Text = $"Hazır — {ffmpegPath}";
            FfmpegStatusText.Foreground = FindBrush("SuccessBrush");
            FfmpegDownloadBtn.Content = "Güncelle";
        }
        else
        {
            FfmpegStatusText.Text = "Yüklü değil — MP4/MKV için gerekli";
            FfmpegStatusText.Foreground = FindBrush("WarningBrush");
            FfmpegDownloadBtn.Content = "FFmpeg İndir";
        }

        _outputSettingsLoading = false;
    }

    /// <summary>
    /// Selects the first item whose string Tag equals `tag` exactly. If none matches, the current
    /// selection is kept, or the first item is selected when nothing is selected. An empty combo is
    /// left as it is.
    /// </summary>
    private static void SelectComboByTag(ComboBox combo, string tag)
    {
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && item.Tag is string t && t == tag)
            {
                combo.SelectedIndex = i;
                return;
            }
        }
        if (combo.SelectedIndex < 0 && combo.Items.Count > 0)
            combo.SelectedIndex = 0;
    }

    private void OutputSetting_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Skips the writes that the selections in `RefreshOutputSettings` would otherwise trigger.
        if (_outputSettingsLoading) return;

        // Every change in any output combo rewrites all output fields from the current selections
        // and saves. `GetTag` returns "" when nothing is selected, so format, quality and codec
        // take "" in that case.
        _settings.RecordingFormat = GetTag(OutputFormatCombo);
        _settings.RecordingQuality = GetTag(OutputQualityCombo);
        _settings.VideoCodec = GetTag(OutputVideoCodecCombo);
        // Bitrate and FPS are updated only when their tag parses. FPS is additionally clamped to
        // the range 1 to 240.
        if (int.TryParse(GetTag(OutputBitrateCombo), out var bps))
            _settings.VideoBitrate = bps;
        if (int.TryParse(GetTag(OutputFpsCombo), out var fps))
            _settings.RecordingFps = Math.Clamp(fps, 1, 240);
        _settings.Save();

        static string GetTag(ComboBox c) =>
            (c.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
    }

    private static void PopulateFpsCombo(ComboBox combo, int refreshRate, int selectedFps, int maxFps = 0)
    {
        // The options are `StandardFpsOptions` followed by the `HighRefreshFpsOptions` that do not
        // exceed the monitor rate.
        var options = StandardFpsOptions
            .Concat(HighRefreshFpsOptions.Where(r => r <= refreshRate))
            .ToList();
        // A saved value that is not an option snaps down to the largest option below it. For
        // example, with options 30, 60 and 144, a saved 100 becomes 60. If no option is lower, 30
        // is used, and if 30 is missing too, `SelectComboByTag` falls back to the first item.
        if (!options.Contains(selectedFps))
            selectedFps = options.Where(r => r <= selectedFps).DefaultIfEmpty(30).Max();

        combo.Items.Clear();
        foreach (var fps in options)
        {
            // The entry equal to the monitor rate is labelled as the monitor maximum. When
            // `maxFps` is 0, no entry gets the Pro badge.
            var label = fps == refreshRate ? $"{fps} FPS (monitör maks.)" : $"{fps} FPS";
            // Maks FPS aşarsa Pro rozeti
            if (maxFps > 0 && fps > maxFps) label += " · Pro";
            combo.Items.Add(new ComboBoxItem { Content = label, Tag = fps.ToString() });
        }
        SelectComboByTag(combo, selectedFps.ToString());
    }

    private async void BrowseRecordingPath_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Only one folder can be picked. Cancelling yields an empty list and changes nothing.
        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Kayıt Klasörü Seçin",
            AllowMultiple = false,
        });
        if (result.Count > 0)
        {
            var path = result[0].Path.LocalPath;
            // The path is saved immediately, independent of the Save button on the access
            // settings.
            _settings.RecordingPath = path;
            RecPathTextBox.Text = path;
            _settings.Save();
        }
    }

    #endregion

    #region Access Settings

    private void UnattendedToggle_Changed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Toggling only shows or hides the password panel and clears the hint. Nothing is stored
        // until `SaveSettings_Click` runs.
        var unattended = UnattendedToggle.IsChecked ?? false;
        PasswordPanel.IsVisible = unattended;
        PasswordHint.IsVisible = false;
    }

    private async void SaveSettings_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // `_saving` blocks a second click while the awaited hashing or port mapping is still
        // pending. It is reset in the finally block.
        if (_saving) return;

        var unattended = UnattendedToggle.IsChecked ?? false;
        var password = (UnattendedPasswordInput.Text ?? "").Trim();

        // Turning unattended access on with no stored hash requires a new password of at least 6
        // characters after trimming.
        if (unattended && string.IsNullOrEmpty(_settings.UnattendedPasswordHash) && password.Length < 6)
        {
            PasswordHint.Text = "Şifre en az 6 karakter olmalıdır.";
            PasswordHint.IsVisible = true;
            return;
        }

        // When a hash already exists, an empty password keeps it, but a non-empty password must
        // still be at least 6 characters.
        if (unattended && password.Length > 0 && password.Length < 6)
        {
            PasswordHint.Text = "Şifre en az 6 karakter olmalıdır.";
            PasswordHint.IsVisible = true;
            return;
        }

        _saving = true;
        try
        {
            // Computed before the assignment on the next line, after which the comparison would
            // always be false.
            var upnpChanged = _settings.EnableUpnp != (UpnpToggle.IsChecked ?? false);
            _settings.EnableUpnp = UpnpToggle.IsChecked ?? false;
            _settings.UnattendedAccessEnabled = unattended;
            // Index 0, 1 and 2 map to 15, 30 and 60 minutes. Any other index, including -1 for no
            // selection, stores 0.
            _settings.SessionTimeoutMinutes = TimeoutCombo.SelectedIndex switch
            {
                0 => 15,
                1 => 30,
                2 => 60,
                _ => 0,
            };

            // Disabling clears the stored hash, so re-enabling later requires a new password.
            // Enabled with an empty password leaves the existing hash untouched.
            if (!unattended)
            {
                _settings.UnattendedPasswordHash = null;
            }
            else if (password.Length >= 6)
            {
                _settings.UnattendedPasswordHash = await PasswordHasher.HashAsync(password);
            }

            // Saved before the status updates, so the UI reflects the persisted values. Port
            // mapping is refreshed only after the save.
            _settings.Save();
            UpdateUnattendedStatus();
            UpdateServiceStatus();
            AddLog("Ayarlar kaydedildi");

            // Port eşlemesini hemen uygula.
            if (upnpChanged) await RefreshPortMappingAsync();
        }
        finally
        {
            _saving = false;
        }
    }

    private void UpdateUnattendedStatus()
    {
        var enabled = _settings.UnattendedAccessEnabled;
        UnattendedStatusText.Text = enabled ? "Açık" : "Kapalı";
        UnattendedDot.Fill = FindBrush(enabled ? "SuccessBrush" : "TextMutedBrush");
        // Shows "Ayarlandı" whenever any hash is stored, whatever its content.
        UnattendedPwdText.Text = string.IsNullOrEmpty(_settings.UnattendedPasswordHash) ? "Ayarlanmadı" : "Ayarlandı";
    }

    #endregion

    #region Device Management

    private async void RenameDevice_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The dialog is prefilled with the current name. A null or whitespace result, for example
        // from cancelling, leaves the name unchanged.
        var dialog = new InputDialog("Cihaz Adı", "Bu cihazın adını girin:", _settings.DeviceName);
        var result = await dialog.ShowDialog<string?>(this);
        if (!string.IsNullOrWhiteSpace(result))
        {
            _settings.DeviceName = result.Trim();
            _settings.Save();
            DeviceNameText.Text = _settings.DeviceName;
            AddLog($"Cihaz adı değiştirildi: {_settings.DeviceName}");
        }
    }

    private async void AddDevice_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var dialog = new AddDeviceDialog();
        var result = await dialog.ShowDialog<bool?>(this);

        if (result == true)
        {
            // Returns null on failure, which the log below reports as an invalid or duplicate ID.
            var device = _deviceManager.AddDevice(dialog.DeviceId, dialog.DeviceAlias);
            if (device is not null)
            {
                // The MAC is set only when one was entered. `Save` runs after it, so the MAC is
                // persisted together with the new device.
                if (!string.IsNullOrEmpty(dialog.DeviceMac))
                    device.MacAddress = dialog.DeviceMac;
                _deviceManager.Save();
                // All three views that list devices are rebuilt so they stay consistent with the
                // device manager.
                RefreshDevicesPage();
                RefreshHomePage();
                RefreshSavedDevicesCombo();
                AddLog($"Cihaz eklendi: {device.DisplayLabel}");
            }
            else
            {
                AddLog("Cihaz eklenemedi (geçersiz ID veya zaten mevcut)");
            }
        }
    }

    private void RemoveDevice_Click(string deviceId)
    {
        // The views are refreshed and the removal logged only when the manager reports success.
        if (_deviceManager.RemoveDevice(deviceId))
        {
            RefreshDevicesPage();
            RefreshHomePage();
            RefreshSavedDevicesCombo();
            AddLog($"Cihaz silindi: {FormatDeviceId(deviceId)}");
        }
    }

    private void ConnectToSavedDevice(string deviceId)
    {
        // Does not connect by itself. It only fills in the formatted ID and navigates to the home
        // page.
        RemoteIdInput.Text = FormatDeviceId(deviceId);
        NavigateTo(PageType.Home);
    }

    #endregion

    #region History

    private void ClearHistory_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // After clearing, the rebuild shows the empty-history placeholder.
        _sessionHistory.Clear();
        RefreshRecentPage();
        AddLog("Oturum geçmişi temizlendi");
    }

    #endregion

    #region Session Controls

    private void DisconnectSession_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_viewerSession is { } viewer)
        {
            // Cleared before ending, so later code sees no viewer. The end runs fire-and-forget
            // through `EndSessionQuietlyAsync`.
            _viewerSession = null;
            // Uzak cihaz zaten kapanmış olabilir; taraf başına takılmadan
            // kapat — UI akışını asla durdurmasın.
            _ = EndSessionQuietlyAsync(viewer);

            _audioPlayer?.Dispose();
            _audioPlayer = null;
        }

        // The keys are copied first, so the loop iterates over a fixed set while each host peer is
        // disconnected.
        foreach (var remoteId in _hostSessions.Keys.ToList())
            OnHostPeerDisconnected(remoteId);

        // An active recording stops with the session. `_recorder` is cleared so the next recording
        // starts fresh, and the record button is reset.
        if (_recorder is { IsRecording: true })
        {
            _recorder.Stop();
            AddLog($"Kayıt otomatik durduruldu: {_recorder.FrameCount} kare");
            RecordIcon.Text = "\uE7C8";
            RecordText.Text = "Kaydet";
            _recorder = null;
        }

        StopStatsTimer();

        // Leaving test mode re-enables its button and restores the online status text.
        if (_testModeActive)
        {
            _testModeActive = false;
            TestModeBtn.IsEnabled = true;
            ReadyText.Text = "Çevrimiçi";
        }

        UpdateRemotePage();
        AddLog("Oturum sonlandırıldı");
    }

    /// <summary>
    /// Static and dependent only on the passed session, so it can finish after the window state has
    /// moved on.
    /// </summary>
    private static async Task EndSessionQuietlyAsync(RemoteSession session)
    {
        try
        {
            // A remote side that never answers is given up on after 5 seconds. DisposeAsync runs
            // even if EndAsync throws or times out. Only the listed exception types are swallowed.
            try { await session.EndAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
            finally { await session.DisposeAsync(); }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or TimeoutException or OperationCanceledException) { }
    }

    private async void PickFiles_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // With no host sessions, files go to the viewer targets. Otherwise the host targets are
        // used.
        await PickAndSendFileAsync(_hostSessions.IsEmpty ? ViewerFileTargets() : HostFileTargets());
    }

    private void InitBuildStatus()
    {
        // A fixed list of feature, status and kind triples. Each call appends rows without
        // clearing the panel first.
        var items = new[]
        {
            ("Uygulama UI & temalar",           "Uygulandı",        "ok"),
            ("Ayarlar & kalıcılık",              "Uygulandı",        "ok"),
            ("Cihaz kimliği",                    "Yalnızca yerel ID", "warn"),
            ("Bağlantı sinyalizasyonu",          "SignalR",          "ok"),
            ("Şifreli oturum (TLS)",             "Uygulandı",        "ok"),
            ("Ekran yakalama (DXGI)",            "Windows",          "ok"),
            ("Çoklu monitör",                    "Uygulandı",        "ok"),
            ("Girdi yönlendirme",                "Uygulandı",        "ok"),
            ("Dosya transferi",                  "Uygulandı",        "ok"),
            ("Pano senkronizasyonu",             "Uygulandı",        "ok"),
            ("Katılımsız erişim",                "Argon2id",         "ok"),
            ("Oturum geçmişi",                   "Uygulandı",        "ok"),
            ("Cihaz yönetimi",                   "Uygulandı",        "ok"),
            ("Güvenlik denetimi",                "Uygulandı",        "ok"),
            ("Oturum zaman aşımı",               "Uygulandı",        "ok"),
            ("Ses aktarımı (Opus)",              "Windows",          "ok"),
            ("Bağlantı kalitesi",                "Ping/FPS/Bant",    "ok"),
            ("Ekran kaydı (AVI/MP4)",            "FFmpeg + AVI",     "ok"),
            ("Wake-on-LAN",                      "Uygulandı",        "ok"),
            ("Ekran kaydı sayfası",             "Uygulandı",        "ok"),
        };

        foreach (var (feature, status, kind) in items)
        {
            // The kind picks the badge brush. Any kind other than "ok" or "warn" gets the muted
            // brush.
            var statusBrush = kind switch
            {
                "ok" => FindBrush("SuccessBrush"),
                "warn" => FindBrush("WarningBrush"),
                _ => FindBrush("TextMutedBrush"),
            };

            var border = new Border
            {
                Padding = new Thickness(16, 10),
                BorderBrush = FindBrush("BorderBrushRes"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            };

            var panel = new DockPanel();

            var badge = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 3),
                Background = statusBrush,
                [DockPanel.DockProperty] = Dock.Right,
                Child = new TextBlock
                {
                    Text = status,
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                },
            };

            var nameText = new TextBlock
            {
                Text = feature,
                FontSize = 12,
                Foreground = FindBrush("TextPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The badge is docked right and added first, so the name, as the last child, fills the
            // remaining width.
            panel.Children.Add(badge);
            panel.Children.Add(nameText);
            border.Child = panel;
            BuildStatusList.Children.Add(border);
        }
    }

    private async void RecStart_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Clicks are ignored while a start or stop is in progress. `_isRecording` decides whether
        // this click stops or starts.
        if (_recBusy) return;

        if (_isRecording)
            await StopStandaloneRecordingAsync();
        else
            await StartStandaloneRecordingAsync();
    }

    private void RecPause_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        ToggleRecordingPause();
    }

    private void ToggleRecordingPause()
    {
        // A local copy is taken so the null check and the calls below all act on the same session.
        // The method does nothing when no session exists or an operation is busy.
        var session = _recSession;
        if (session is null || _recBusy) return;

        if (session.IsPaused)
            session.Resume();
        else
            session.Pause();

        // The UI and the log follow IsPaused as it reads after the toggle.
        ApplyPauseState(session.IsPaused);
        AddLog(session.IsPaused ? "Kayıt duraklatıldı" : "Kayda devam ediliyor");
    }

    #endregion
}
