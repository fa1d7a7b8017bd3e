/*
 * Edits the stream settings held in an AppSettings object and sends server, key and hotkey changes
 * through a StudioController. Attach must be called first: it stores the studio, settings and log
 * callback, fills the platform list, builds the hotkey rows and then calls Load, which copies the
 * settings into the controls. While _loading is true the change handlers return early, so
 * selections set by code do not write back. Most handlers update the settings and call Save;
 * hotkey edits persist through the settings' own Save without raising SettingsChanged. Hotkey
 * capture suspends the studio's hotkeys, records one gesture and then reapplies them all.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelneTor.Client.Helpers;
using BelneTor.Client.Services;
using BelneTor.Client.Services.Studio;
using BelneTor.Core;
using BelneTor.Core.Models;
using BelneTor.Core.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BelneTor.Client.Views;

public partial class StreamSettingsPanel : UserControl
{
    /// <summary>
    /// Raised after the settings are persisted through Save, and after the stream key is saved or
    /// deleted, even when saving the key failed.
    /// </summary>
    public event Action? SettingsChanged;

    /// <summary>
    /// Tag of the last "Özel adres…" entry in ServerCombo; the leading NUL character sets it apart
    /// from the URL tags of the preset entries.
    /// </summary>
    private const string CustomServerTag = "\0custom";

    private StudioController? _studio;
    private AppSettings? _settings;
    /// <summary>
    /// Guard flag: every change handler returns at once while it is set, so filling or reselecting
    /// controls from code never writes settings or calls Save.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// No-op until Attach supplies the real log callback.
    /// </summary>
    private Action<string> _log = _ => { };
    /// <summary>
    /// Action id whose hotkey is being captured, or null when no capture is active;
    /// RefreshHotkeyButtons leaves that button alone so its prompt stays visible.
    /// </summary>
    private string? _capturingAction;
    /// <summary>
    /// Capture button per action id, filled by BuildHotkeyRows and walked by RefreshHotkeyButtons.
    /// </summary>
    private readonly Dictionary<string, Button> _hotkeyButtons = new();

    public StreamSettingsPanel()
    {
        InitializeComponent();
    }

    public void Attach(StudioController studio, AppSettings settings, Action<string> log)
    {
        _studio = studio;
        _settings = settings;
        _log = log;

        // Adding platform items can fire Platform_Changed; the flag stops it from overwriting the
        // stored platform before Load runs.
        _loading = true;
        // Platform picker.
        foreach (var platform in StreamTargets.Platforms)
            PlatformCombo.Items.Add(new ComboBoxItem { Content = platform.Label, Tag = platform.Id });

        BuildHotkeyRows();
        _loading = false;

        Load();
    }

    /// <summary>
    /// Rewrite resolution labels so they show the real frame size for the chosen aspect.
    /// </summary>
    private void LabelResolutions(string aspect)
    {
        foreach (var item in ResolutionCombo.Items.OfType<ComboBoxItem>())
        {
            if (!int.TryParse(item.Tag as string, out var height)) continue;
            var (w, h) = StreamTargets.ResolveResolution(height, aspect);
            // Only the 2160 entry gets the extra "(4K)" note.
            item.Content = height == 2160 ? $"{w} × {h} (4K)" : $"{w} × {h}";
        }
    }

    private const string ProSuffix = " · Pro";

    /// <summary>
    /// Mark the options this plan cannot use (and strip the marker when an upgrade
    /// makes them available).
    /// </summary>
    private static void MarkPlanLimit(ComboBox combo, int limit)
    {
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if (item.Content is not string raw) continue;
            if (!int.TryParse(item.Tag as string, out var value)) continue;
            var baseText = raw.EndsWith(ProSuffix, StringComparison.Ordinal)
                ? raw[..^ProSuffix.Length] : raw;
            item.Content = (limit > 0 && value > limit) ? baseText + ProSuffix : baseText;
        }
    }

    /// <summary>
    /// Returns silently before Attach; the finally block resets _loading even if filling a control
    /// throws.
    /// </summary>
    public void Load()
    {
        if (_settings is null || _studio is null) return;
        _loading = true;
        try
        {
            // Compares against the id GetPlatform returns for the stored value, not against the
            // raw setting.
            PlatformCombo.SelectedItem = PlatformCombo.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => (string?)i.Tag == StreamTargets.GetPlatform(_settings.StreamPlatform).Id);
            RefreshServer();
            RefreshKeyStatus();

            SelectByTag(AspectCombo, StreamTargets.NormalizeAspect(_settings.StreamAspect), "16:9");
            LabelResolutions(_settings.StreamAspect);
            // SelectByTag falls back to the given default when no item carries the stored value,
            // e.g. 1080 here.
            SelectByTag(ResolutionCombo, _settings.StreamResolution.ToString(), "1080");
            SelectByTag(FpsCombo, _settings.StreamFps.ToString(), "60");

            // The plan caps quality: reflect that in the options and say so.
            var cap = _studio.VideoCap;
            // Must follow LabelResolutions, because relabelling would otherwise erase these
            // markers.
            MarkPlanLimit(ResolutionCombo, cap.MaxHeight);
            MarkPlanLimit(FpsCombo, cap.MaxFps);
            // The notice only appears when the plan actually caps quality.
            PlanLimitText.IsVisible = cap.IsLimited;
            PlanLimitText.Text = $"Bu planda yayın ve stüdyo kaydı en fazla {cap.Describe()}; daha yüksek seçimler bu sınıra düşürülür. Pro ile 4K 60 FPS.";

            SelectByTag(BitrateCombo, _settings.StreamVideoBitrate.ToString(), "6000");
            SelectByTag(AudioBitrateCombo, _settings.StreamAudioBitrate.ToString(), "160");
            SelectByTag(EncoderCombo, _settings.StreamEncoder, "libx264");
            SelectByTag(PresetCombo, _settings.StreamX264Preset, "veryfast");
            // The x264 preset choice is shown for every encoder except h264_nvenc.
            PresetPanel.IsVisible = _settings.StreamEncoder != "h264_nvenc";

            SystemAudioToggle.IsChecked = _settings.StreamSystemAudio;
            MicToggle.IsChecked = _settings.StreamMicrophone;

            // Microphones.
            MicDeviceCombo.Items.Clear();
            // The device list is rebuilt on every Load; each item's Tag is the device index as an
            // int.
            foreach (var (index, name) in RecordingAudioCapture.GetMicrophoneDevices())
                MicDeviceCombo.Items.Add(new ComboBoxItem { Content = name, Tag = index });

            // Placeholder with Tag -1 keeps the list non-empty; Audio_Changed never stores a
            // negative index.
            if (MicDeviceCombo.Items.Count == 0)
                MicDeviceCombo.Items.Add(new ComboBoxItem { Content = "Mikrofon bulunamadı", Tag = -1 });

            // The stored index is clamped to the list size, e.g. a saved 5 with two entries
            // selects position 1.
            MicDeviceCombo.SelectedIndex = Math.Clamp(_settings.StreamMicDeviceIndex, 0, MicDeviceCombo.Items.Count - 1);
            MicDeviceCombo.IsEnabled = _settings.StreamMicrophone;

            ReconnectToggle.IsChecked = _settings.StreamAutoReconnect;

            RefreshHotkeyButtons();

            UpdateBitrateWarning();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Picks the item whose Tag equals tag, else the fallback item, else clears the selection when
    /// neither exists.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string tag, string fallback)
    {
        var items = combo.Items.OfType<ComboBoxItem>().ToList();
        combo.SelectedItem = items.FirstOrDefault(i => (string?)i.Tag == tag)
                             ?? items.FirstOrDefault(i => (string?)i.Tag == fallback);
    }

    /// <summary>
    /// Null when nothing is selected or the Tag is not a string.
    /// </summary>
    private static string? SelectedTag(ComboBox combo) =>
        ((combo.SelectedItem as ComboBoxItem)?.Tag as string);

    private void Save()
    {
        _settings?.Save();
        SettingsChanged?.Invoke();
    }

    // ---------------------------------------------------------------- stream target

    private void Platform_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || _settings is null || SelectedTag(PlatformCombo) is not { } id) return;
        _settings.StreamPlatform = id;
        // Rebuilding ServerCombo fires Server_Changed, which would otherwise store the first
        // preset as the new server.
        _loading = true;
        RefreshServer();
        _loading = false;
        UpdateBitrateWarning();
        Save();
    }

    /// <summary>
    /// Shows either a free address box, for platforms without presets, or the preset list plus a
    /// custom entry, and preselects from the studio's configured server for this platform.
    /// </summary>
    private void RefreshServer()
    {
        if (_settings is null || _studio is null) return;
        var platform = StreamTargets.GetPlatform(_settings.StreamPlatform);
        var configured = _studio.ConfiguredServer(platform.Id);

        GuidanceText.Text = platform.Guidance;
        ServerError.IsVisible = false;
        ServerCombo.Items.Clear();

        if (platform.Servers.Count == 0)
        {
            // Platforms without preset servers supply a personalised address.
            ServerCombo.IsVisible = false;
            ServerUrlBox.IsVisible = true;
            ServerUrlBox.Text = configured;
            // Kick gets its own address placeholder; other platforms a generic one.
            ServerUrlBox.Watermark = platform.Id == "kick"
                ? "rtmps://xxxxxxxx.global-contribute.live-video.net:443/app"
                : "rtmps://sunucu.adresi:443/app";
            return;
        }

        ServerCombo.IsVisible = true;
        foreach (var server in platform.Servers)
            ServerCombo.Items.Add(new ComboBoxItem { Content = $"{server.Label} — {server.Url}", Tag = server.Url });
        // The custom entry is always added last, which the fallback below relies on.
        ServerCombo.Items.Add(new ComboBoxItem { Content = "Özel adres…", Tag = CustomServerTag });

        // With a configured address only an exact URL match counts; with none the first preset
        // wins. A configured URL absent from the list leaves preset null, so the custom entry is
        // selected and the box shows that URL.
        var preset = ServerCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => configured.Length > 0
            ? (string?)i.Tag == configured
            : i.Tag is string tag && tag != CustomServerTag);
        var useCustom = preset is null;
        ServerCombo.SelectedItem = preset
                                   ?? ServerCombo.Items.OfType<ComboBoxItem>().Last();

        ServerUrlBox.IsVisible = useCustom;
        ServerUrlBox.Text = useCustom ? configured : "";
    }

    private void Server_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_loading || _settings is null || _studio is null || SelectedTag(ServerCombo) is not { } tag) return;
        var platform = StreamTargets.GetPlatform(_settings.StreamPlatform);

        // Choosing the custom entry only reveals the box; the address is stored when the box loses
        // focus.
        if (tag == CustomServerTag)
        {
            ServerUrlBox.IsVisible = true;
            ServerUrlBox.Focus();
            return;
        }

        ServerUrlBox.IsVisible = false;
        ServerError.IsVisible = false;
        _studio.SetPresetServer(platform.Id, tag);
        Save();
    }

    /// <summary>
    /// Clears the server when the box is empty, shows the validation error and keeps the old value
    /// when invalid, and otherwise stores the address as a preset or a custom server; Save runs
    /// only on success.
    /// </summary>
    private void ServerUrl_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (_loading || _settings is null || _studio is null) return;
        var platform = StreamTargets.GetPlatform(_settings.StreamPlatform);
        var value = (ServerUrlBox.Text ?? "").Trim();

        if (value.Length == 0)
        {
            _studio.ClearServer(platform.Id);
            ServerError.IsVisible = false;
            Save();
            return;
        }

        if (!StreamTargets.TryValidateServer(value, out var error))
        {
            ServerError.Text = error;
            ServerError.IsVisible = true;
            return;
        }

        // A typed address that equals a preset is stored as that preset, not in the custom store.
        if (StreamTargets.IsPreset(platform.Id, value))
        {
            _studio.SetPresetServer(platform.Id, value);
        }
        else if (!_studio.SetCustomServer(platform.Id, value))
        {
            // The message depends on whether the custom store works on this system at all.
            ServerError.Text = StreamServerStore.IsSupported
                ? "Adres kaydedilemedi"
                : "Özel adres bu sistemde güvenli saklanamıyor";
            ServerError.IsVisible = true;
            return;
        }

        ServerError.IsVisible = false;
        Save();
    }

    // ---------------------------------------------------------------- stream key

    private void RefreshKeyStatus()
    {
        if (_studio is null) return;
        var has = _studio.KeyStore.HasKey;
        KeyStatusText.Text = has ? "● Kayıtlı"
            : StreamKeyStore.IsSupported ? "Girilmedi" : "Bu sistemde desteklenmiyor";
        KeyStatusText.Foreground = Brush(has ? "SuccessBrush" : "WarningBrush");
        DeleteKeyButton.IsEnabled = has;
    }

    private void RevealKey_Click(object? sender, RoutedEventArgs e)
    {
        // A default PasswordChar means the text is visible, so show is true while the key is
        // masked.
        var show = StreamKeyBox.PasswordChar != default;
        StreamKeyBox.PasswordChar = show ? default : '●';
        RevealKeyButton.Content = show ? "Gizle" : "Göster";
    }

    private void SaveKey_Click(object? sender, RoutedEventArgs e)
    {
        if (_studio is null) return;
        var key = (StreamKeyBox.Text ?? "").Trim();
        // On invalid input the field keeps its text so it can be corrected; an empty key gets its
        // own message.
        if (!StreamKeyStore.IsValidKey(key))
        {
            KeyStatusText.Text = key.Length == 0 ? "Anahtar boş" : "Geçersiz karakter (boşluk olmamalı)";
            KeyStatusText.Foreground = Brush("DangerBrush");
            return;
        }
        var ok = _studio.KeyStore.Save(key);
        // Clear the field — the stored key is never displayed.
        StreamKeyBox.Text = "";
        StreamKeyBox.PasswordChar = '●';
        RevealKeyButton.Content = "Göster";
        RefreshKeyStatus();
        _log(ok ? "Yayın anahtarı şifrelenerek kaydedildi" : "Yayın anahtarı kaydedilemedi");
        SettingsChanged?.Invoke();
    }

    private async void DeleteKey_Click(object? sender, RoutedEventArgs e)
    {
        if (_studio is null) return;
        // The dialog needs an owning Window; without one the click does nothing.
        if (TopLevel.GetTopLevel(this) is not Window owner) return;
        var dialog = new ConfirmDialog("Yayın anahtarını sil",
            "Kayıtlı yayın anahtarı silinsin mi?",
            new[] { new ConfirmChoice("cancel", "Vazgeç"), new ConfirmChoice("delete", "Sil", true) });
        // Closing the dialog without a choice yields null, which cancels like "Vazgeç".
        if (await dialog.ShowDialog<string?>(owner) != "delete") return;
        _studio.KeyStore.Delete();
        RefreshKeyStatus();
        _log("Yayın anahtarı silindi");
        SettingsChanged?.Invoke();
    }

    // ---------------------------------------------------------------- quality

    private void Quality_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Shared by all quality combos; each call reads every combo, so one change saves the full
        // quality set.
        if (_loading || _settings is null) return;
        // An aspect change relabels the resolutions and then reapplies the plan markers that
        // relabelling removed.
        if (SelectedTag(AspectCombo) is { } aspect && aspect != _settings.StreamAspect)
        {
            _settings.StreamAspect = StreamTargets.NormalizeAspect(aspect);
            _loading = true;
            LabelResolutions(_settings.StreamAspect);
            if (_studio is not null) MarkPlanLimit(ResolutionCombo, _studio.VideoCap.MaxHeight);
            _loading = false;
        }
        // A tag that does not parse leaves the previous setting unchanged.
        if (int.TryParse(SelectedTag(ResolutionCombo), out var res)) _settings.StreamResolution = res;
        if (int.TryParse(SelectedTag(FpsCombo), out var fps)) _settings.StreamFps = fps;
        if (int.TryParse(SelectedTag(BitrateCombo), out var br)) _settings.StreamVideoBitrate = br;
        if (int.TryParse(SelectedTag(AudioBitrateCombo), out var ab)) _settings.StreamAudioBitrate = ab;
        if (SelectedTag(EncoderCombo) is { } enc) _settings.StreamEncoder = enc;
        if (SelectedTag(PresetCombo) is { } pre) _settings.StreamX264Preset = pre;
        PresetPanel.IsVisible = _settings.StreamEncoder != "h264_nvenc";
        UpdateBitrateWarning();
        Save();
    }

    /// <summary>
    /// Collects up to two warnings: bitrate above the platform maximum (0 means no maximum), and
    /// libx264 at 1440 or higher. With a 6000 Kbps maximum, 8000 triggers the first; both are
    /// joined with a space and the text is hidden when none apply.
    /// </summary>
    private void UpdateBitrateWarning()
    {
        if (_settings is null) return;
        var platform = StreamTargets.GetPlatform(_settings.StreamPlatform);
        var warnings = new List<string>();

        if (platform.MaxVideoKbps > 0 && _settings.StreamVideoBitrate > platform.MaxVideoKbps)
            warnings.Add($"{platform.Label} için önerilen üst sınır {platform.MaxVideoKbps} Kbps; daha yüksek değer izleyicilerde takılmaya yol açabilir.");

        if (_settings.StreamEncoder == "libx264" && _settings.StreamResolution >= 1440)
            warnings.Add("1440p/4K yazılım kodlaması çok işlemci ister; NVENC önerilir.");

        BitrateWarning.Text = string.Join(" ", warnings);
        BitrateWarning.IsVisible = warnings.Count > 0;
    }

    // ---------------------------------------------------------------- audio

    private void Audio_Changed(object? sender, RoutedEventArgs e)
    {
        // The placeholder entry (Tag -1) and an empty list leave the stored device index as it
        // was.
        if (_loading || _settings is null) return;
        _settings.StreamSystemAudio = SystemAudioToggle.IsChecked ?? false;
        _settings.StreamMicrophone = MicToggle.IsChecked ?? false;
        if (MicDeviceCombo.SelectedItem is ComboBoxItem { Tag: int index } && index >= 0)
            _settings.StreamMicDeviceIndex = index;
        MicDeviceCombo.IsEnabled = _settings.StreamMicrophone;
        Save();
    }

    // ---------------------------------------------------------------- reliability

    private void Reconnect_Changed(object? sender, RoutedEventArgs e)
    {
        if (_loading || _settings is null) return;
        _settings.StreamAutoReconnect = ReconnectToggle.IsChecked ?? false;
        Save();
    }

    // ---------------------------------------------------------------- hotkeys

    private void BuildHotkeyRows()
    {
        // Rebuilds one row per action: label, capture button and clear button in three columns.
        HotkeyRows.Children.Clear();
        _hotkeyButtons.Clear();
        foreach (var (action, label) in StudioController.HotkeyActions)
        {
            var row = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto") };

            var name = new TextBlock
            {
                Text = label, FontSize = 12,
                Foreground = Brush("TextPrimaryBrush"), VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(name);

            var capture = new Button { Classes = { "ghost" }, MinWidth = 170, Padding = new Thickness(10, 5) };
            capture.Click += (_, _) => BeginCapture(action, capture);
            // Registered for the tunnel phase so OnCaptureKey sees keys before handlers on the
            // bubbling route.
            capture.AddHandler(KeyDownEvent, (_, e) => OnCaptureKey(e), RoutingStrategies.Tunnel, false);
            // Leaving the button mid-capture ends the capture without changing the assignment and
            // reapplies the hotkeys.
            capture.LostFocus += (_, _) =>
            {
                if (_capturingAction == action) _ = EndCaptureAsync();
            };
            Grid.SetColumn(capture, 1);
            row.Children.Add(capture);

            var clear = new Button { Classes = { "icon-btn" }, Margin = new Thickness(4, 0, 0, 0) };
            clear.Content = new TextBlock { Classes = { "icon" }, Text = "\uE711", FontSize = 11 };
            // Passing null removes the action's assignment.
            clear.Click += (_, _) => SetHotkey(action, null);
            ToolTip.SetTip(clear, "Kısayolu kaldır");
            Grid.SetColumn(clear, 2);
            row.Children.Add(clear);

            HotkeyRows.Children.Add(row);
            _hotkeyButtons[action] = capture;
        }
    }

    private void RefreshHotkeyButtons()
    {
        if (_settings is null) return;
        foreach (var (action, button) in _hotkeyButtons)
        {
            if (action == _capturingAction) continue;
            // Blank gestures count as unassigned and show "Atanmadı" in the muted brush.
            var has = _settings.StreamHotkeys.TryGetValue(action, out var gesture) && !string.IsNullOrWhiteSpace(gesture);
            button.Content = has ? gesture : "Atanmadı";
            button.Foreground = Brush(has ? "TextPrimaryBrush" : "TextMutedBrush");
        }
    }

    /// <summary>
    /// Focus is needed so key presses reach OnCaptureKey. Suspending the studio's hotkeys lets an
    /// already bound combination be recorded instead of triggering its action.
    /// </summary>
    private async void BeginCapture(string action, Button button)
    {
        if (_studio is null) return;
        _capturingAction = action;
        button.Content = "Tuşlara basın…";
        button.Foreground = Brush("AccentBrush");
        button.Focus();
        // Existing hotkeys are suspended while a new one is captured.
        await _studio.SuspendHotkeysAsync();
    }

    private void OnCaptureKey(KeyEventArgs e)
    {
        var action = _capturingAction;
        // Outside a capture the key is left unhandled so the button behaves normally; during a
        // capture every key is marked handled.
        if (action is null || _settings is null) return;
        e.Handled = true;

        // Esc cancels, Delete/Backspace clears.
        switch (e.Key)
        {
            case Key.Escape:
                _ = EndCaptureAsync();
                return;
            case Key.Delete:
            case Key.Back:
                SetHotkey(action, null);
                return;
            // Pressing a modifier alone keeps the capture open until a non-modifier key arrives.
            case Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift
                or Key.LWin or Key.RWin or Key.System:
                return; // waiting for the actual key
        }

        var keyCode = KeyMapper.ToVirtualKey(e.Key);
        var modifiers = HotkeyModifiers.None;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Control)) modifiers |= HotkeyModifiers.Ctrl;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) modifiers |= HotkeyModifiers.Alt;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) modifiers |= HotkeyModifiers.Shift;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta)) modifiers |= HotkeyModifiers.Win;

        var gesture = new HotkeyGesture(modifiers, keyCode);
        // Default message kept when keyCode is 0, because IsAllowed is then never called to set
        // its own reason.
        var reason = "Bu tuş kısayol olarak kullanılamaz";
        if (keyCode == 0 || !gesture.IsAllowed(out reason))
        {
            ShowHotkeyStatus(reason, warning: true);
            return;
        }

        var text = gesture.ToString();
        // Conflicts are found by comparing gesture text; with no match the default pair has a null
        // Key. If Ctrl+F5 is already bound elsewhere, the message names that action's label, or
        // its id when no label exists, and capture stays open.
        var conflict = _settings.StreamHotkeys.FirstOrDefault(p => p.Key != action && p.Value == text);
        if (conflict.Key is not null)
        {
            var otherLabel = StudioController.HotkeyActions.FirstOrDefault(a => a.Item1 == conflict.Key).Item2 ?? conflict.Key;
            ShowHotkeyStatus($"{text} zaten \"{otherLabel}\" için atanmış", warning: true);
            return;
        }

        SetHotkey(action, text);
    }

    /// <summary>
    /// Persists through the settings' own Save, so SettingsChanged is not raised, then ends the
    /// capture without awaiting it.
    /// </summary>
    private void SetHotkey(string action, string? gesture)
    {
        if (_settings is null) return;
        if (gesture is null) _settings.StreamHotkeys.Remove(action);
        else _settings.StreamHotkeys[action] = gesture;
        _settings.Save();
        _ = EndCaptureAsync();
    }

    private async Task EndCaptureAsync()
    {
        // Cleared before refreshing so the capturing button is repainted too; ApplyHotkeysAsync
        // then re-registers the hotkeys suspended in BeginCapture.
        _capturingAction = null;
        RefreshHotkeyButtons();
        await ApplyHotkeysAsync();
    }

    private async Task ApplyHotkeysAsync()
    {
        if (_studio is null) return;
        // Each returned entry is a failure message; they are shown one per line.
        var failed = await _studio.ApplyHotkeysAsync();
        if (failed.Count > 0)
            ShowHotkeyStatus(string.Join("\n", failed), warning: true);
        else
            ShowHotkeyStatus(_settings?.StreamHotkeys.Count > 0 ? "Kısayollar etkin" : "Atanmış kısayol yok", warning: false);
    }

    private void SuggestedHotkeys_Click(object? sender, RoutedEventArgs e)
    {
        if (_settings is null) return;
        // Only the suggested actions are overwritten; other assignments stay.
        foreach (var (action, gesture) in StudioController.SuggestedHotkeys)
            _settings.StreamHotkeys[action] = gesture;
        _settings.Save();
        _ = EndCaptureAsync();
    }

    private void ClearHotkeys_Click(object? sender, RoutedEventArgs e)
    {
        if (_settings is null) return;
        _settings.StreamHotkeys.Clear();
        _settings.Save();
        _ = EndCaptureAsync();
    }

    private void ShowHotkeyStatus(string message, bool warning)
    {
        HotkeyStatus.Text = message;
        HotkeyStatus.Foreground = Brush(warning ? "WarningBrush" : "SuccessBrush");
        HotkeyStatus.IsVisible = true;
    }

    /// <summary>
    /// Looks the brush up in the application resources and falls back to gray when there is no
    /// application, the key is missing or the resource is not a brush.
    /// </summary>
    private static IBrush Brush(string key)
    {
        return Application.Current?.Resources.TryGetValue(key, out var resource) == true
               && resource is IBrush brush ? brush : Brushes.Gray;
    }
}
