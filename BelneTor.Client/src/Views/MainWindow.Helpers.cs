/*
 * Event handlers and small helpers for the main window. Callbacks from other threads, such as
 * theme changes, ffmpeg status, recorder preview frames and backpressure warnings, are passed to
 * Dispatcher.UIThread.Post before they touch controls. Recorder previews share the _previewPending
 * flag, so at most one preview update waits on the UI thread at a time and frames that arrive
 * meanwhile are dropped. The parsing helpers turn user-entered text into whole numbers of zero or
 * more.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using Avalonia.Threading;
using MessagePack;
using BelneTor.Capture;
using BelneTor.Core;
using BelneTor.Input;
using BelneTor.Network;

namespace BelneTor.Client.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Standard MessagePack options with the untrusted-data security profile applied.
        /// </summary>
        private static readonly MessagePackSerializerOptions MsgPackOptions =
            MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData);
        private static readonly int[] StandardFpsOptions = new[] { 5, 10, 15, 24, 30, 50, 60 };
        private static readonly int[] HighRefreshFpsOptions = new[] { 75, 90, 100, 120, 144, 165, 240 };
        private static readonly int[] ResolutionTargets = new[] { 2160, 1440, 1080, 720 };
        private static readonly string[] AllowedLogoExtensions = new[] { ".png", ".jpg", ".jpeg", ".bmp" };
        /// <summary>
        /// Read once when the type initialises; true when any command-line argument equals
        /// "--test-mode", ignoring case.
        /// </summary>
        private static readonly bool DeveloperTestMode =
            Environment.GetCommandLineArgs().Contains("--test-mode", StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan UpdateInterval = TimeSpan.FromHours(6);
        private static readonly TimeSpan MinUpdateRetry = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Null text counts as empty, and surrounding spaces are ignored, so Connect is enabled
        /// only once the trimmed input is at least as long as DeviceId.
        /// </summary>
        private void RemoteIdInput_OnTextChanged(object? sender, TextChangedEventArgs e) =>
            ConnectButton.IsEnabled = (RemoteIdInput.Text ?? "").Trim().Length >= DeviceId.Length;

        private void RemoteIdInput_OnKeyDown(object? sender, KeyEventArgs e)
        {
            // Enter is ignored while Connect is disabled, so it follows the same length rule as
            // the button.
            if (e.Key == Key.Enter && ConnectButton.IsEnabled)
                ConnectButton_Click(this, new RoutedEventArgs());
        }

        private void MainWindow_OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Shape.FillProperty)
                SyncHeaderServicePill();
        }

        private void PlatformSettings_OnColorValuesChanged(object? sender, PlatformColorValues e) =>
            Dispatcher.UIThread.Post(() =>
            {
                // OS colour changes re-apply visuals only when the saved theme is "system"; an
                // explicit theme choice is left as is.
                if (_settings.Theme == "system")
                    ApplyThemeVisuals(ResolveTheme("system"));
            });

        private void DeviceSearchInput_OnTextChanged(object? sender, TextChangedEventArgs e) => RefreshDevicesPage();

        private void RequestBringToFront() =>
            Dispatcher.UIThread.Post(BringToFrontFromSecondStart);

        private void OnFfmpegStatus(string status) =>
            Dispatcher.UIThread.Post(() => FfmpegStatusText.Text = status);

        private void OnRecPreview(byte[] frame, int w, int h)
        {
            // Atomically changes the flag from 0 to 1; if it was already 1, an update is still
            // queued and this frame is dropped.
            if (Interlocked.CompareExchange(ref _previewPending, 1, 0) != 0) return;
            Dispatcher.UIThread.Post(() =>
            {
                // The finally block clears the flag even when UpdateRecPreview throws; otherwise
                // the flag would stay set and no later preview would be shown.
                try { UpdateRecPreview(frame, w, h); }
                finally { Volatile.Write(ref _previewPending, 0); }
            });
        }

        private void OnRecBackpressure() =>
            Dispatcher.UIThread.Post(() =>
                AddLog("Uyarı: kodlayıcı gerçek zamana yetişemiyor. FPS'i ya da kaliteyi düşürün veya NVENC seçin."));

        internal static int ParseNonNegativeInt(string? text)
        {
            // Null or non-numeric text gives 0, "-5" is clamped to 0, and "30" stays 30.
            return int.TryParse(text, out var v) ? Math.Max(0, v) : 0;
        }

        internal static int ParseRecordingMaxHeight(string? text)
        {
            // Same rule: invalid text or a negative value gives 0, which the caller gets as the
            // result.
            return int.TryParse(text, out var v) ? Math.Max(0, v) : 0;
        }

        private void PostLog(string msg) => Dispatcher.UIThread.Post(() => AddLog(msg));

        private void StartPublishEndpoints() => PublishEndpointsAsync();

        /// <summary>
        /// Sets the control directly without posting, so callers must already be on the UI thread.
        /// </summary>
        private void SetUpdateProgress(double p) => UpdateProgress.Value = p;

    }
}
