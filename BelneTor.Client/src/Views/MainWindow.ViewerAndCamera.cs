/*
 * Builds the main window's recent-session and saved-device rows, shows today's audit log as
 * security events, and runs the idle-timeout and stats timers. It also connects remote sessions to
 * the viewer window and the per-peer camera windows. Frame and camera events that arrive off the
 * UI thread are posted to the dispatcher. There, each item is shown only while _viewerSession,
 * _hostSessions and _viewerWindow still refer to the same session. Local camera JPEGs go to the
 * self preview, the meeting view and each session from AllSessions, and StopCamera undoes that
 * path and broadcasts the off state.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.Wave;
using BelneTor.Capture;
using BelneTor.Client.Services;
using BelneTor.Core;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;
using BelneTor.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.Primitives;



namespace BelneTor.Client.Views;

public partial class MainWindow : Window
{
    // "Son Oturumlar" satırı: ikon + cihaz adı/kimliği + yön +
    // oturum sonucu rozeti + "bağlan" kısayolu.
    private Control BuildRecentSessionRow(SessionHistoryEntry entry)
    {
        // Maps the session result to a label and two brush keys: one for the pill text and a soft
        // one for the pill background. Any result not listed gets a dash with neutral brushes.
        var (resultLabel, resultBrushKey, resultSoftKey) = entry.Result switch
        {
            SessionResult.Active => ("Aktif", "AccentBrush", "AccentSoftBrush"),
            SessionResult.Completed => ("Tamamlandı", "SuccessBrush", "SuccessSoftBrush"),
            SessionResult.Rejected => ("Reddedildi", "WarningBrush", "WarningSoftBrush"),
            SessionResult.Failed => ("Başarısız", "DangerBrush", "DangerSoftBrush"),
            _ => ("—", "TextSecondaryBrush", "ElevatedBrush"),
        };
        var idHuman = FormatDeviceId(entry.DeviceId);
        // A blank or whitespace-only device name falls back to the formatted id, so the first line
        // then shows the id twice in effect.
        var primaryText = string.IsNullOrWhiteSpace(entry.DeviceName) ? idHuman : entry.DeviceName;
        var directionText = entry.Direction == SessionDirection.Incoming ? "Gelen" : "Giden";
        // The start time is stored in UTC and converted to local time for display. The format has
        // day, month and 24-hour time but no year.
        var timeText = entry.StartedAtUtc.ToLocalTime().ToString("dd.MM HH:mm");
        // The click handler closes over this local string rather than over the whole entry.
        var capturedId = entry.DeviceId;
        // Liste gövdesi (isim + kimlik · yön · zaman).
        var body = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(new TextBlock
        {
            Text = primaryText,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = FindBrush("TextPrimaryBrush"),
        });
        body.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                new TextBlock { Text = idHuman, FontSize = 12, FontFamily = MonoFontFamily, Foreground = FindBrush("TextSecondaryBrush") },
                new TextBlock { Text = " · " + directionText + " · " + timeText, FontSize = 12, Foreground = FindBrush("TextSecondaryBrush") },
            },
        });
        var pill = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3),
            Margin = new Thickness(8, 0),
            Background = FindBrush(resultSoftKey),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = resultLabel,
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = FindBrush(resultBrushKey),
            },
        };
        var connectButton = new Button
        {
            Classes = { "square" },
            Width = 30,
            Height = 30,
            Content = IconText("\uE72C", 13, "TextSecondaryBrush"),
        };
        ToolTip.SetTip(connectButton, "Kimliği bağlan alanına yaz");
        // The button passes the captured id to FillConnectInput, which matches the tooltip about
        // writing the id into the connect field.
        connectButton.Click += (_, _) => FillConnectInput(capturedId);
        // The icon tile, pill and button size to their content, and the middle column takes the
        // rest. A long name is therefore trimmed with an ellipsis instead of pushing the pill out.
        var rowGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
        };
        var deviceTile = BuildIconTile("\uE7F4", "ElevatedBrush", "TextSecondaryBrush");
        Grid.SetColumn(deviceTile, 0);
        Grid.SetColumn(body, 1);
        Grid.SetColumn(pill, 2);
        Grid.SetColumn(connectButton, 3);
        rowGrid.Children.Add(deviceTile);
        rowGrid.Children.Add(body);
        rowGrid.Children.Add(pill);
        rowGrid.Children.Add(connectButton);
        return WrapListRow(rowGrid);
    }

    // "Kaydedilen Cihazlar" listesindeki tek satır: baş harf kutusu +
    // etiket + kimlik + "bağlan" düğmesi.
    private Control BuildSavedDeviceRow(SavedDevice device)
    {
        var idText = FormatDeviceId(device.DeviceId);
        // A non-blank alias is both the first line and the source of the initials below. For
        // example, "home office pc" splits into three words, and the first two give "HO". A blank
        // alias shows the id and "#".
        var primaryText = string.IsNullOrWhiteSpace(device.Alias) ? idText : device.Alias;
        // Etiketin ilk iki kelimesinin baş harfleri; etiket yoksa nötr "#".
        var initials = string.IsNullOrWhiteSpace(device.Alias)
            ? "#"
            : string.Concat(device.Alias.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        var capturedId = device.DeviceId;
        // Liste gövdesi (etiket + kimlik).
        var body = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(new TextBlock
        {
            Text = primaryText,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = FindBrush("TextPrimaryBrush"),
        });
        body.Children.Add(new TextBlock
        {
            Text = idText,
            FontSize = 12,
            FontFamily = MonoFontFamily,
            Foreground = FindBrush("TextSecondaryBrush"),
        });
        var connectButton = new Button
        {
            Classes = { "outline-accent" },
            Content = "Bağlan",
        };
        ToolTip.SetTip(connectButton, "Kimliği bağlan alanına yaz");
        // This button calls ConnectToSavedDevice with the captured id, whereas the recent-session
        // button only calls FillConnectInput.
        connectButton.Click += (_, _) => ConnectToSavedDevice(capturedId);
        var avatar = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(7),
            Background = FindBrush("AccentSoftBrush"),
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = initials,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = FindBrush("AccentBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Three columns: the avatar and button size to content, and the body stretches between
        // them.
        var rowGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        Grid.SetColumn(avatar, 0);
        Grid.SetColumn(body, 1);
        Grid.SetColumn(connectButton, 2);
        rowGrid.Children.Add(avatar);
        rowGrid.Children.Add(body);
        rowGrid.Children.Add(connectButton);
        return WrapListRow(rowGrid);
    }

    /// <summary>
    /// Rebuilds the security events list from today's audit log under local application data. It
    /// shows up to the 20 newest lines, newest first, each with an icon and colour chosen from the
    /// tag in the line.
    /// </summary>
    private void RefreshSecurityEvents()
    {
        SecurityEventsList.Children.Clear();

        var logDir = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelneTor", "logs");
        // The file name uses the UTC date, so near midnight the file read can belong to a
        // different day than the local calendar shows.
        var todayFile = System.IO.Path.Combine(logDir, $"audit_{DateTime.UtcNow:yyyy-MM-dd}.log");

        if (!System.IO.File.Exists(todayFile))
        {
            SecurityEventsList.Children.Add(new TextBlock
            {
                Text = "Henüz güvenlik olayı yok",
                FontSize = 12,
                Foreground = FindBrush("TextMutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20),
            });
            return;
        }

        try
        {
            var lines = System.IO.File.ReadAllLines(todayFile)
                .Reverse()
                .Take(20)
                .ToList();

            // A file that exists but is empty gets the same placeholder as a missing file.
            if (lines.Count == 0)
            {
                SecurityEventsList.Children.Add(new TextBlock
                {
                    Text = "Henüz güvenlik olayı yok",
                    FontSize = 12,
                    Foreground = FindBrush("TextMutedBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 20),
                });
                return;
            }

            foreach (var line in lines)
            {
                // Cases are tested top to bottom. A line holding both [RATE_LIMIT] and [AUTH_FAIL]
                // gets the rate-limit icon. A [CONNECTION] line with accepted=True is green, and
                // any other [CONNECTION] line is neutral.
                var (icon, color) = line switch
                {
                    _ when line.Contains("[RATE_LIMIT]") => ("\uE8D7", "DangerBrush"),
                    _ when line.Contains("[AUTH_FAIL]") => ("\uE72E", "WarningBrush"),
                    _ when line.Contains("[CONNECTION]") && line.Contains("accepted=True") => ("\uE8FB", "SuccessBrush"),
                    _ when line.Contains("[CONNECTION]") => ("\uE8FB", "TextSecondaryBrush"),
                    _ when line.Contains("[SESSION]") => ("\uE8A7", "AccentBrush"),
                    _ => ("\uE946", "TextMutedBrush"),
                };

                // Extract just the event part after the timestamp
                var displayText = line;
                // With bracketIdx > 0, a missing '[' (-1) or one at index 0 keeps the whole line.
                // Otherwise "ts [AUTH_FAIL] x" becomes "[AUTH_FAIL] x".
                var bracketIdx = line.IndexOf('[');
                if (bracketIdx > 0)
                    displayText = line[bracketIdx..];

                var row = new Border
                {
                    Padding = new Thickness(14, 8),
                    BorderBrush = FindBrush("BorderBrushRes"),
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children =
                        {
                            new TextBlock
                            {
                                Text = icon,
                                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                                FontSize = 14,
                                Foreground = FindBrush(color),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new TextBlock
                            {
                                Text = displayText,
                                FontSize = 11,
                                Foreground = FindBrush("TextSecondaryBrush"),
                                TextWrapping = TextWrapping.Wrap,
                                MaxWidth = 500,
                            },
                        },
                    },
                };
                SecurityEventsList.Children.Add(row);
            }
        }
        catch
        {
            // Any exception, from reading the file or from building rows, appends this notice.
            // Rows added before the failure stay in the list.
            SecurityEventsList.Children.Add(new TextBlock
            {
                Text = "Günlük okunamadı",
                FontSize = 12,
                Foreground = FindBrush("TextMutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 20),
            });
        }
    }

    // ─── Session Timeout ───

    private void StartSessionTimeoutTimer()
    {
        // Resets the idle clock and stops any earlier timer before creating a new one, so repeated
        // calls leave one running timer.
        _lastActivityUtc = DateTime.UtcNow;
        _sessionTimeoutTimer?.Stop();
        // The check runs every 30 seconds, so a timeout is acted on up to about 30 seconds after
        // the idle limit is actually reached.
        _sessionTimeoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _sessionTimeoutTimer.Tick += (_, _) => CheckSessionTimeout();
        _sessionTimeoutTimer.Start();
    }

    private void StopSessionTimeoutTimer()
    {
        _sessionTimeoutTimer?.Stop();
        _sessionTimeoutTimer = null;
    }

    /// <summary>
    /// The viewer window's pointer and key handlers call this. It only moves the timestamp that
    /// CheckSessionTimeout compares against.
    /// </summary>
    private void ResetActivityTimer()
    {
        _lastActivityUtc = DateTime.UtcNow;
    }

    private void CheckSessionTimeout()
    {
        var timeoutMinutes = _settings.SessionTimeoutMinutes;
        // A limit of zero or less disables the timeout; the timer keeps ticking but each tick
        // returns here.
        if (timeoutMinutes <= 0) return;

        var hasActiveSession = _viewerSession != null || !_hostSessions.IsEmpty;
        // Once no viewer session and no host sessions remain, the timer stops itself, and
        // StartSessionTimeoutTimer must be called again.
        if (!hasActiveSession) { StopSessionTimeoutTimer(); return; }

        var idleElapsed = DateTime.UtcNow - _lastActivityUtc;
        // Example: with a 15-minute limit and last activity 15 min 10 s ago, elapsed ≥ 15. All
        // sessions are ended through DisconnectSession_Click with a null sender, and then the
        // timer stops.
        if (idleElapsed.TotalMinutes >= timeoutMinutes)
        {
            AddLog($"Oturum zaman aşımına uğradı ({timeoutMinutes} dakika boşta)");
            _auditLogger.LogSessionEvent("timeout", "all", $"idle_{timeoutMinutes}min");
            DisconnectSession_Click(null, new RoutedEventArgs());
            StopSessionTimeoutTimer();
        }
    }

    // ─── Performance / Stats Overlay ───

    private void StartStatsTimer()
    {
        // A second start while the timer runs is a no-op, so the stats are reset only when
        // counting begins.
        if (_statsTimer != null) return;
        _connectionStats.Reset();
        _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _statsTimer.Tick += (_, _) => UpdateStatsUI();
        _statsTimer.Start();

        StatsPanel.IsVisible = true;
        FpsPanel.IsVisible = true;
        BandwidthPanel.IsVisible = true;
        QualityBadge.IsVisible = true;
    }

    private void StopStatsTimer()
    {
        _statsTimer?.Stop();
        _statsTimer = null;
        StatsPanel.IsVisible = false;
        FpsPanel.IsVisible = false;
        BandwidthPanel.IsVisible = false;
        QualityBadge.IsVisible = false;
    }

    private void UpdateStatsUI()
    {
        // Bandwidth is recomputed once per one-second tick, before any value is read for display.
        _connectionStats.UpdateBandwidth();

        var latency = _connectionStats.LatencyMs;
        LatencyText.Text = $"{latency:F0} ms";
        // Latency bands are ≤50 ms success, ≤100 accent, ≤200 warning, and anything above danger.
        // For example, 120 ms shows in the warning colour.
        LatencyText.Foreground = latency <= 50
            ? FindBrush("SuccessBrush")
            : latency <= 100
                ? FindBrush("AccentBrush")
                : latency <= 200
                    ? FindBrush("WarningBrush")
                    : FindBrush("DangerBrush");

        FpsText.Text = $"{_connectionStats.Fps:F0}";
        // Download and upload rates are summed into the single bandwidth figure.
        BandwidthText.Text = _connectionStats.FormatBandwidth(_connectionStats.DownloadKbps + _connectionStats.UploadKbps);

        var quality = _connectionStats.QualityLevel;
        // Any quality string other than the three named ones shows as "Zayıf" with danger colours,
        // the same as the lowest level.
        QualityText.Text = quality switch
        {
            "excellent" => "Mükemmel",
            "good" => "İyi",
            "fair" => "Orta",
            _ => "Zayıf",
        };
        // Color.Parse reads these as #AARRGGBB, and the shared low alpha byte makes each badge
        // background a faint tint of its level's hue.
        QualityBadge.Background = new SolidColorBrush(
            Color.Parse(quality switch
            {
                "excellent" => "#1F4ADE80",
                "good" => "#1F60A5FA",
                "fair" => "#1FFBBF24",
                _ => "#1FF87171",
            }));
        QualityText.Foreground = quality switch
        {
            "excellent" => FindBrush("SuccessBrush"),
            "good" => FindBrush("AccentBrush"),
            "fair" => FindBrush("WarningBrush"),
            _ => FindBrush("DangerBrush"),
        };
    }

    // ─── Multi-peer plumbing ───

    private bool HasAnySession() => _viewerSession != null || !_hostSessions.IsEmpty;

    /// <summary>
    /// Returns a new list of the host sessions with the viewer session, if any, added last, so
    /// callers iterate a copy rather than the live collections.
    /// </summary>
    private List<RemoteSession> AllSessions()
    {
        var all = new List<RemoteSession>(_hostSessions.Values);
        if (_viewerSession is { } viewer) all.Add(viewer);
        return all;
    }

    /// <summary>
    /// Görüntüleyici penceresini bağlar: tema, kamera/mikrofon düğmeleri,
    /// yerel kamera önizlemesi ve toplantı görünümü.
    /// </summary>
    private void AttachViewerWindow(RemoteViewerWindow window, RemoteSession session)
    {
        _viewerWindow = window;
        // The window gets the light look only when the resolved theme is "light"; any other value
        // gives the other look.
        window.ApplyTheme(ResolveTheme(_settings.Theme) == "light");
        window.CameraToggleRequested += ToggleCameraAsync;
        window.MicToggleRequested += ToggleMicAsync;
        // The mic button state comes from whether a microphone object currently exists.
        window.SetLocalMicActive(_mic != null);
        // The viewer's own pointer and keys count as activity for the session's idle timeout.
        window.AddHandler(Avalonia.Input.InputElement.PointerMovedEvent, (_, _) => ResetActivityTimer(), RoutingStrategies.Tunnel, handledEventsToo: true);
        window.AddHandler(Avalonia.Input.InputElement.KeyDownEvent, (_, _) => ResetActivityTimer(), RoutingStrategies.Tunnel, handledEventsToo: true);

        window.SetRemoteCameraLabel(FormatDeviceId(session.PeerId));
        window.SetLocalCameraActive(_camera != null);
        // If the local camera already has a frame, the new window shows it at once instead of
        // waiting for the next one.
        if (_selfCameraBitmap != null)
            window.ShowSelfPreview(_selfCameraBitmap);
        AttachViewerMeeting(window, session);
    }

    /// <summary>
    /// Shows a viewer session's frames: the viewer window opens on the first frame (route path and
    /// test mode alike), and the remote-session recorder gets every frame while it records.
    /// </summary>
    private void WireViewerWindow(RemoteSession session)
    {
        // Log messages are marshalled to the UI thread because frame events arrive off it.
        var frameStats = new ViewerFrameStats(message => Dispatcher.UIThread.Post(() => AddLog(message)));
        // viewerFailed latches after a failed window creation, so later frames for this session
        // stop trying to open one. presentQueued is a 0/1 flag shared between the frame thread and
        // the UI thread.
        var viewerFailed = false;
        var presentQueued = 0;

        session.ScreenUpdated += fb =>
        {
            frameStats.Record(fb);
            _connectionStats.RecordFrame();
            if (_recorder is { IsRecording: true } recorder)
                recorder.WriteFrame(fb.Snapshot(), fb.Width, fb.Height);
            // Exchange sets the flag to 1 and returns the old value. If it was already 1, a
            // presentation is still pending, so this frame is only counted and recorded. This
            // keeps the UI queue from growing when frames outrun the UI.
            if (Interlocked.Exchange(ref presentQueued, 1) != 0)
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Re-checked on the UI thread because the session may have been replaced or
                    // ended between the post and its run.
                    if (viewerFailed || !ReferenceEquals(_viewerSession, session))
                    {
                        return;
                    }
                    if (_viewerWindow == null)
                    {
                        try
                        {
                            // The window gets the signaling device id, or the local id when
                            // signaling has none.
                            var window = new RemoteViewerWindow(session, _signaling.DeviceId ?? _localDeviceId);
                            AttachViewerWindow(window, session);
                            // Closing the window by hand ends the session it still shows.
                            window.Closed += (_, _) =>
                            {
                                // A close event from a window that is no longer current is
                                // ignored. For example, after TryCloseViewerWindow has already
                                // cleared the field, ending the session is left to that caller.
                                if (!ReferenceEquals(_viewerWindow, window)) return;
                                _viewerWindow = null;
                                _viewerSession = null;
                                // The task is discarded so the close handler does not wait for the
                                // session to end.
                                _ = EndSessionQuietlyAsync(session);
                            };
                            window.Show();
                        }
                        catch (InvalidOperationException ex)
                        {
                            // Only InvalidOperationException is caught here. Other exceptions
                            // reach the outer try, whose finally still clears the flag.
                            viewerFailed = true;
                            AddLog($"Görüntüleyici açılamadı: {ex.Message}");
                            return;
                        }
                    }

                    // The viewer window can hold a different session, so frames are shown only
                    // while it holds this one.
                    if (!ReferenceEquals(_viewerWindow.GetSession(), session))
                    {
                        return;
                    }

                    frameStats.MarkUiPresent();
                    _viewerWindow.UpdateFramebuffer(fb);
                }
                finally
                {
                    // Runs on every path, including early returns, so the next frame can post a
                    // presentation again.
                    Interlocked.Exchange(ref presentQueued, 0);
                }
            });
        };
    }

    /// <summary>
    /// Closes the viewer window when it shows the given session. The field is cleared first, so
    /// code running during Close sees no viewer window.
    /// </summary>
    private void TryCloseViewerWindow(RemoteSession session)
    {
        // Does nothing when no window is open or the window shows another session.
        if (_viewerWindow is not { } window || !ReferenceEquals(window.GetSession(), session))
        {
            return;
        }
        _viewerWindow = null;
        window.Close();
    }

    /// <summary>
    /// Uzak kamera çözücüsünü görüntüleyici oturumuna bağlar; gösterilemeyen
    /// kareler sızma olmasın diye hemen bırakılır.
    /// </summary>
    private CameraFrameDecoder WireViewerCamera(RemoteSession session)
    {
        // remoteOff is written only on the UI thread, by the CameraStateReceived handler below.
        var remoteOff = false;
        var decoder = new CameraFrameDecoder(bitmap =>
        {
            if (!remoteOff && ReferenceEquals(_viewerSession, session) && _viewerWindow is { } window)
            {
                window.ShowRemoteCamera(bitmap);
                return;
            }
            bitmap.Dispose();
        }, error => Dispatcher.UIThread.Post(() => AddLog("[Kamera] " + error)));
        // Submit is subscribed directly, so encoded frames reach the decoder on whichever thread
        // raises the event.
        session.CameraFrameReceived += decoder.Submit;
        session.CameraStateReceived += on => Dispatcher.UIThread.Post(() =>
        {
            // Setting remoteOff makes frames still inside the decoder after the off message get
            // disposed instead of shown.
            remoteOff = !on;
            if (!on)
                _viewerWindow?.HideRemoteCamera();
            AddLog(on ? "[Kamera] Karşı taraf kamerasını açtı" : "[Kamera] Karşı taraf kamerasını kapattı");
        });
        return decoder;
    }

    /// <summary>
    /// Konak tarafında her eş için ayrı kamera penceresi açar; kullanıcının
    /// kapattığı pencere, eş kamerasını yeniden açana kadar kapalı kalır.
    /// </summary>
    private CameraFrameDecoder WireHostCamera(RemoteSession session, string peerId, string participant)
    {
        var remoteOff = false;
        var decoder = new CameraFrameDecoder(bitmap =>
        {
            // A frame is dropped when the peer has turned its camera off, is no longer a host
            // session, or had its window closed by the user.
            if (remoteOff || !_hostSessions.ContainsKey(peerId) || _cameraPeerWindowsClosedByUser.Contains(peerId))
            {
                bitmap.Dispose();
                return;
            }
            if (!_cameraPeerWindows.TryGetValue(peerId, out var peerWindow))
            {
                // The constructor also gets the number of camera windows already open; for
                // example, the third window receives 2.
                peerWindow = new CameraPeerWindow(participant, _cameraPeerWindows.Count);
                peerWindow.Closed += (_, _) =>
                {
                    // Remove succeeds only if the window is still registered.
                    // CloseCameraPeerWindow removes it before closing, so a close made by the
                    // program is not recorded as closed by the user.
                    if (_cameraPeerWindows.Remove(peerId))
                        _cameraPeerWindowsClosedByUser.Add(peerId);
                };
                _cameraPeerWindows[peerId] = peerWindow;
                peerWindow.Show();
            }
            peerWindow.ShowFrame(bitmap);
        }, error => Dispatcher.UIThread.Post(() => AddLog("[Kamera] " + error)));
        session.CameraFrameReceived += decoder.Submit;
        session.CameraStateReceived += on => Dispatcher.UIThread.Post(() =>
        {
            remoteOff = !on;
            // Turning the camera on clears the user-closed mark, so the next frame opens a fresh
            // window.
            if (on)
                _cameraPeerWindowsClosedByUser.Remove(peerId);
            else
                CloseCameraPeerWindow(peerId);
            AddLog(on ? "[Kamera] " + participant + " kamerasını açtı" : "[Kamera] " + participant + " kamerasını kapattı");
        });
        return decoder;
    }

    private void CloseCameraPeerWindow(string peerId)
    {
        // The window is removed before Close, so its Closed handler finds no entry and does not
        // mark the peer as closed by the user.
        if (_cameraPeerWindows.Remove(peerId, out var peerWindow))
            peerWindow.Close();
    }

    /// <summary>
    /// Async void is used because this is an event handler; exceptions from ToggleCameraAsync are
    /// not observed here.
    /// </summary>
    private async void CameraToggle_Click(object? sender, RoutedEventArgs e)
    {
        await ToggleCameraAsync();
    }

    private void StopCamera(string? logMessage)
    {
        // The field is copied and cleared before teardown. A second call then returns early, and
        // ShowSelfCameraFrame disposes any bitmap that arrives afterward.
        var camera = _camera;
        if (camera == null) return;
        _camera = null;
        camera.FrameReady -= OnLocalCameraFrame;
        // The camera is disposed on the thread pool so that its teardown does not run on the UI
        // thread.
        Task.Run(() => camera.Dispose());
        _selfCameraDecoder?.Dispose();
        _selfCameraDecoder = null;
        UpdateCameraUi();
        _selfCameraBitmap?.Dispose();
        _selfCameraBitmap = null;
        // The off-state broadcast is not awaited; SendCameraStateQuietlyAsync swallows the listed
        // send failures for each session.
        _ = BroadcastCameraStateAsync(false);
        if (logMessage != null)
            AddLog(logMessage);
    }

    /// <summary>
    /// Each JPEG goes to the self-preview decoder, the meeting view and every current session, in
    /// that order.
    /// </summary>
    private void OnLocalCameraFrame(byte[] jpeg)
    {
        _selfCameraDecoder?.Submit(jpeg);
        SubmitMeetingCamera(_selfSpeaker, jpeg);
        foreach (var s in AllSessions())
            s.TrySendCameraFrame(jpeg);
    }

    private void ShowSelfCameraFrame(Bitmap bitmap)
    {
        // Frames decoded after StopCamera are disposed rather than shown.
        if (_camera == null)
        {
            bitmap.Dispose();
            return;
        }
        // The new bitmap is assigned to the image and viewer before the old one is disposed, so no
        // control is left pointing at a disposed bitmap.
        var previous = _selfCameraBitmap;
        _selfCameraBitmap = bitmap;
        SelfCameraImage.Source = bitmap;
        _viewerWindow?.ShowSelfPreview(bitmap);
        previous?.Dispose();
    }

    private void UpdateCameraUi()
    {
        var active = _camera != null;
        _selfSpeaker.CameraOn = active;
        CameraToggleBtn.Content = active ? "Kamerayı Kapat" : "Kamerayı Aç";
        // The button swaps between the primary style when off and the danger style when on, and
        // the device picker is locked while the camera runs.
        CameraToggleBtn.Classes.Set("primary", !active);
        CameraToggleBtn.Classes.Set("danger", active);
        CameraLiveBadge.IsVisible = active;
        SelfCameraPlaceholder.IsVisible = !active;
        CameraDeviceCombo.IsEnabled = !active;
        if (!active)
            SelfCameraImage.Source = null;
        _viewerWindow?.SetLocalCameraActive(active);
    }

    private async Task BroadcastCameraStateAsync(bool enabled)
    {
        // Sends are awaited one after another, each bounded by five seconds. For example, three
        // unresponsive sessions can delay completion by about 15 s.
        foreach (var s in AllSessions())
            await SendCameraStateQuietlyAsync(s, enabled);
    }

    private static async Task SendCameraStateQuietlyAsync(RemoteSession session, bool enabled)
    {
        try
        {
            // WaitAsync stops waiting after five seconds but does not cancel the send itself. The
            // listed exception types are swallowed, and any other exception propagates to the
            // caller.
            await session.SendCameraStateAsync(enabled).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is System.IO.IOException
            or ObjectDisposedException or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
        }
    }
}
