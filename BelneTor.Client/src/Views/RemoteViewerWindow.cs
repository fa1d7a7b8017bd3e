using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelneTor.Client.Helpers;
using BelneTor.Client.Services;
using BelneTor.Core.Audio;
using BelneTor.Core.Protocol;

namespace BelneTor.Client.Views;

/// <summary>
/// Uzak ekran penceresi: karşı tarafın ekranını gösterir, fare ve klavyeyi ona gönderir; kamera,
/// mikrofon, sohbet, katılımcılar ve toplantı görünümü bu pencerenin araç çubuğundadır.
/// </summary>
public sealed class RemoteViewerWindow : Window
{
    private readonly RemoteSession _session;
    private readonly string _localDeviceId;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// One reader sends everything in order, so a button's Down always precedes its Up; moves
    /// coalesce in the reader, presses and keys are never dropped.
    /// </summary>
    private readonly Channel<object> _input = Channel.CreateUnbounded<object>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Each key counts as held from its Down until its Up, so ReleaseHeld can send the missing Ups.
    /// </summary>
    private readonly HashSet<ushort> _heldKeys = new();
    /// <summary>
    /// Each held button is stored as its Up action, so ReleaseHeld can send it unchanged.
    /// </summary>
    private readonly HashSet<MouseAction> _heldButtons = new();

    private readonly Border _toolbar;
    private readonly Grid _screenHost;
    private readonly Image _image;
    private readonly TextBlock _latencyText;
    private readonly TextBlock _hostText;
    private readonly Border _presenterBanner;
    private readonly TextBlock _presenterText;
    private readonly Border _mutedBadge;
    private readonly Border _presentingPlaceholder;
    private readonly Border _notice;
    private readonly TextBlock _noticeText;
    private readonly DispatcherTimer _noticeTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _meterTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly Button _micButton;
    private readonly Button _cameraButton;
    private readonly Button _participantsButton;
    private readonly Button _meetingButton;
    private readonly Button _stopPresentingButton;
    private readonly Image _selfPreview;
    private readonly Border _remoteCamera;
    private readonly Image _remoteCameraImage;
    private readonly TextBlock _remoteCameraLabel;
    private readonly SpeakerStrip _speakers;
    private readonly float[] _bands = new float[VoiceMeter.BandCount];

    private WriteableBitmap? _bitmap;
    private int _generation = -1;
    /// <summary>
    /// These stay zero until the first frame arrives, and pointer input is dropped while they are
    /// zero.
    /// </summary>
    private int _fbWidth, _fbHeight;
    /// <summary>Last pointer position sent, where held buttons are released.</summary>
    private int _lastX, _lastY;
    /// <summary>Remote camera frame; owned by this window.</summary>
    private Bitmap? _remoteCameraBitmap;
    private Speaker? _hostSpeaker;
    private Func<IReadOnlyList<ParticipantEntry>>? _participants;
    private ChatWindow? _chatWindow;
    /// <summary>Set while someone presents (or this side does): nothing is sent to the host then.</summary>
    private volatile bool _inputBlocked;

    public event Func<Task>? CameraToggleRequested;
    public event Func<Task>? MicToggleRequested;
    public event Func<Task>? StopPresentingRequested;
    public event Action<bool>? MeetingViewChanged;

    /// <summary>Meeting grid shown over the screen; SubmitCamera may be called on any thread.</summary>
    public MeetingGrid MeetingView { get; } = new() { IsVisible = false };

    public RemoteViewerWindow(RemoteSession session, string localDeviceId)
    {
        _session = session;
        _localDeviceId = localDeviceId;
        Title = "BelneTor — Uzak ekran";
        Width = 1280;
        Height = 800;
        MinWidth = 640;
        MinHeight = 400;
        Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0F, 0x17));

        _image = new Image { Stretch = Stretch.Uniform };
        _latencyText = new TextBlock { FontSize = 11, Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center };
        _hostText = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };

        // If the event has several handlers, all of them run, but only the task of the last one is
        // awaited.
        _micButton = ToolButton("Mikrofonu aç", async () => { if (MicToggleRequested is { } h) await h(); });
        _cameraButton = ToolButton("Kamerayı aç", async () => { if (CameraToggleRequested is { } h) await h(); });
        var chatButton = ToolButton("Sohbet", () => { OpenChat(); return Task.CompletedTask; });
        // The click itself does nothing; the button is only there to open its flyout.
        _participantsButton = ToolButton("Katılımcılar", () => Task.CompletedTask);
        // The button stays hidden until SetParticipantsProvider is called.
        _participantsButton.IsVisible = false;
        _meetingButton = ToolButton("Toplantı görünümü", () => { ToggleMeetingView(); return Task.CompletedTask; });
        _stopPresentingButton = ToolButton("Sunumu bitir", async () => { if (StopPresentingRequested is { } h) await h(); });
        _stopPresentingButton.Classes.Add("danger");
        _stopPresentingButton.IsVisible = false;

        var participantsPanel = new StackPanel { Spacing = 6, MinWidth = 240 };
        var participantsFlyout = new Flyout { Content = participantsPanel };
        // Rebuilt from the provider each time it opens; there is no change event.
        participantsFlyout.Opening += (_, _) => FillParticipants(participantsPanel);
        _participantsButton.Flyout = participantsFlyout;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _micButton, _cameraButton, chatButton, _participantsButton, _meetingButton, _stopPresentingButton },
        };
        // The buttons dock right and the last child, the host and latency text, fills the rest of
        // the toolbar.
        DockPanel.SetDock(buttons, Dock.Right);
        _toolbar = new Border
        {
            Padding = new Thickness(14, 8),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new DockPanel
            {
                Children =
                {
                    buttons,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Children = { _hostText, _latencyText } },
                },
            },
        };
        // Docked children stack from the top in the order they are added; the grid added last
        // fills what remains.
        DockPanel.SetDock(_toolbar, Dock.Top);

        _presenterText = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White };
        _presenterBanner = Banner(_presenterText, Color.FromRgb(0x1D, 0x4E, 0xD8));
        _mutedBadge = Banner(new TextBlock
        {
            Text = "Sunan seni herkes için sessize aldı; sesin kimseye iletilmiyor",
            FontSize = 12,
            Foreground = Brushes.White,
        }, Color.FromRgb(0xB9, 0x1C, 0x1C));
        DockPanel.SetDock(_presenterBanner, Dock.Top);
        DockPanel.SetDock(_mutedBadge, Dock.Top);

        _presentingPlaceholder = new Border
        {
            IsVisible = false,
            Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0F, 0x17)),
            Child = new TextBlock
            {
                Text = "Ekranın toplantıda paylaşılıyor",
                FontSize = 18,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        _noticeText = new TextBlock { FontSize = 12, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        _notice = new Border
        {
            IsVisible = false,
            Margin = new Thickness(14),
            Padding = new Thickness(12, 6),
            CornerRadius = new CornerRadius(8),
            MaxWidth = 560,
            Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x11, 0x16, 0x22)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = _noticeText,
        };
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer.Stop();
            _notice.IsVisible = false;
        };

        _selfPreview = new Image
        {
            IsVisible = false,
            Width = 200,
            Height = 124,
            Margin = new Thickness(14),
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        _remoteCameraImage = new Image { Stretch = Stretch.Uniform };
        _remoteCameraLabel = new TextBlock { FontSize = 11, Foreground = Brushes.White, MaxWidth = 220, TextTrimming = TextTrimming.CharacterEllipsis };
        _remoteCamera = new Border
        {
            IsVisible = false,
            Width = 280,
            Height = 172,
            Margin = new Thickness(14),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E)),
            Background = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = new Grid
            {
                Children =
                {
                    _remoteCameraImage,
                    new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(0xB3, 0x0B, 0x0D, 0x12)),
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(7, 2),
                        Margin = new Thickness(8),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Bottom,
                        Child = _remoteCameraLabel,
                    },
                },
            },
        };
        _speakers = new SpeakerStrip
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(14),
        };

        // A transparent background makes the whole area, letterbox bars included, take the pointer.
        _screenHost = new Grid { Background = Brushes.Transparent, Focusable = true, Children = { _image } };
        var frame = new DockPanel();
        frame.Children.Add(_toolbar);
        frame.Children.Add(_presenterBanner);
        frame.Children.Add(_mutedBadge);
        // Later children draw on top: the placeholder over the screen, then the meeting view,
        // speakers, camera tiles, and the notice topmost.
        frame.Children.Add(new Grid
        {
            Children = { _screenHost, _presentingPlaceholder, MeetingView, _speakers, _remoteCamera, _selfPreview, _notice },
        });
        Content = frame;
        // These calls set the initial labels, visibility and input state through the same setters
        // used later, so nothing is set up twice.
        SetLocalMicActive(false);
        SetLocalCameraActive(false);
        SetPresenter(null, false);
        SetMutedForAll(false);
        ApplyTheme(false);

        _screenHost.PointerMoved += (_, e) => QueuePointer(e, MouseAction.Move);
        _screenHost.PointerPressed += (_, e) =>
        {
            // Focus moves onto the screen area, away from any control that held it, when the user
            // clicks into the remote screen.
            _screenHost.Focus();
            var kind = e.GetCurrentPoint(_screenHost).Properties.PointerUpdateKind;
            var action = kind switch
            {
                PointerUpdateKind.RightButtonPressed => MouseAction.RightDown,
                PointerUpdateKind.MiddleButtonPressed => MouseAction.MiddleDown,
                _ => MouseAction.LeftDown,
            };
            // Captured, so the release lands here even if it happens outside the window.
            e.Pointer.Capture(_screenHost);
            QueuePointer(e, action);
        };
        _screenHost.PointerReleased += (_, e) =>
        {
            var action = e.InitialPressMouseButton switch
            {
                MouseButton.Right => MouseAction.RightUp,
                MouseButton.Middle => MouseAction.MiddleUp,
                _ => MouseAction.LeftUp,
            };
            QueuePointer(e, action);
        };
        // One wheel notch (a Delta.Y of 1) is sent as 120; fractional touchpad deltas are
        // truncated, so 0.3 becomes 36.
        _screenHost.PointerWheelChanged += (_, e) => QueuePointer(e, MouseAction.Scroll, (int)(e.Delta.Y * 120));
        // Tunnel: keys reach the host before any toolbar button can use Tab, Space or arrows.
        AddHandler(KeyDownEvent, (_, e) => QueueKey(e, true), RoutingStrategies.Tunnel);
        AddHandler(KeyUpEvent, (_, e) => QueueKey(e, false), RoutingStrategies.Tunnel);
        // Nothing stays held on the host when the window loses focus mid-press.
        Deactivated += (_, _) => ReleaseHeld();

        // Chat messages arrive off the UI thread, so showing them is posted to the dispatcher.
        _session.ChatReceived += msg => Dispatcher.UIThread.Post(() => ShowChat(msg));
        _meterTimer.Tick += (_, _) => UpdateHostMeter();
        _meterTimer.Start();
        // The pump runs for the lifetime of the window and ends when the window closes.
        _ = PumpInputAsync();

        Closed += (_, _) =>
        {
            // Cancelling stops any send in progress, and completing the writer ends ReadAllAsync;
            // any TryWrite after this point returns false.
            _cts.Cancel();
            _input.Writer.TryComplete();
            _meterTimer.Stop();
            _noticeTimer.Stop();
            _speakers.Detach();
            _chatWindow?.Close();
            // Each image lets go of its bitmap before that bitmap is disposed.
            _image.Source = null;
            _bitmap?.Dispose();
            _bitmap = null;
            _remoteCameraImage.Source = null;
            _remoteCameraBitmap?.Dispose();
            _remoteCameraBitmap = null;
            _selfPreview.Source = null;
        };
    }

    public RemoteSession GetSession() => _session;

    /// <summary>Copies the changed area of the frame into the shown bitmap (UI thread).</summary>
    public void UpdateFramebuffer(RemoteFramebuffer fb)
    {
        var (width, height, generation) = fb.Shape;
        // A width of 0 means no frame yet; the current bitmap, if any, stays on screen.
        if (width == 0) return;

        var shapeChanged = false;
        if (_bitmap is null || generation != _generation)
        {
            _generation = generation;
            var old = _bitmap;
            // A new generation means a new shape, so a new bitmap is allocated. At 96 DPI one
            // frame pixel is one DIP at scaling 1.
            _bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            // The image points at the new bitmap before the old one is disposed.
            _image.Source = _bitmap;
            old?.Dispose();
            // This tells the copy that the target bitmap was just created.
            shapeChanged = true;
        }
        _fbWidth = width;
        _fbHeight = height;

        bool copied;
        using (var lck = _bitmap.Lock())
        {
            copied = fb.CopyChangedTo(lck.Address, lck.RowBytes, _generation, shapeChanged);
        }
        // The image is only redrawn when pixels were actually copied.
        if (copied) _image.InvalidateVisual();
    }

    /// <summary>
    /// Maps a point of the view to framebuffer pixels through the Uniform fit: a 1920×1080 frame in
    /// an 800×600 view is scaled by 0.4167 and sits 75 px below the top, so (400, 300) gives (960, 540).
    /// Points in the black bars clamp to the nearest edge.
    /// </summary>
    public static (int X, int Y) MapToFramebuffer(Point p, Size view, int width, int height)
    {
        // Both width and height must be above zero. Uniform fit uses the smaller of the two
        // ratios, so the whole frame stays visible.
        var scale = Math.Min(view.Width / width, view.Height / height);
        var offsetX = (view.Width - width * scale) / 2;
        var offsetY = (view.Height - height * scale) / 2;
        // The division result is truncated toward zero and clamped to the range 0 to width - 1.
        var x = (int)Math.Clamp((p.X - offsetX) / scale, 0, width - 1);
        var y = (int)Math.Clamp((p.Y - offsetY) / scale, 0, height - 1);
        return (x, y);
    }

    public void ApplyTheme(bool isLight)
    {
        RequestedThemeVariant = isLight ? ThemeVariant.Light : ThemeVariant.Dark;
        _toolbar.Background = new SolidColorBrush(isLight ? Color.FromRgb(0xF3, 0xF4, 0xF6) : Color.FromRgb(0x11, 0x16, 0x22));
        _toolbar.BorderBrush = new SolidColorBrush(isLight ? Color.FromArgb(40, 0, 0, 0) : Color.FromArgb(51, 255, 255, 255));
        _hostText.Foreground = isLight ? Brushes.Black : Brushes.White;
    }

    public void SetLocalMicActive(bool active) => SetToggle(_micButton, active, "Mikrofonu kapat", "Mikrofonu aç");

    public void SetLocalCameraActive(bool active)
    {
        SetToggle(_cameraButton, active, "Kamerayı kapat", "Kamerayı aç");
        // The caller disposes its self bitmap right after this; the preview must let go first.
        if (!active)
        {
            _selfPreview.Source = null;
            _selfPreview.IsVisible = false;
        }
    }

    /// <summary>Shows the caller's bitmap without taking it over.</summary>
    public void ShowSelfPreview(Bitmap bitmap)
    {
        _selfPreview.Source = bitmap;
        _selfPreview.IsVisible = true;
    }

    public void SetRemoteCameraLabel(string label)
    {
        _remoteCameraLabel.Text = label;
        _hostText.Text = label;
        Title = "BelneTor — " + label;
    }

    /// <summary>Takes ownership of the bitmap; the previous one is disposed after the swap.</summary>
    public void ShowRemoteCamera(Bitmap bitmap)
    {
        var previous = _remoteCameraBitmap;
        _remoteCameraBitmap = bitmap;
        // The image is pointed at the new bitmap before the previous one is disposed.
        _remoteCameraImage.Source = bitmap;
        _remoteCamera.IsVisible = true;
        previous?.Dispose();
    }

    public void HideRemoteCamera()
    {
        _remoteCamera.IsVisible = false;
        _remoteCameraImage.Source = null;
        _remoteCameraBitmap?.Dispose();
        _remoteCameraBitmap = null;
    }

    /// <summary>A short banner that hides itself after a few seconds.</summary>
    public void ShowNotice(string text)
    {
        _noticeText.Text = text;
        _notice.IsVisible = true;
        // Stopping and then starting the timer restarts the 5 s countdown, so each new notice gets
        // its full time.
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    public void SetLatency(string text) => _latencyText.Text = text;

    /// <summary>A second call only re-aligns the strip.</summary>
    public void AttachSpeakers(SpeakerRegistry speakers, bool right)
    {
        var alignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _speakers.AlignRows(alignment);
        // The camera tile moves to the other corner, so the two never overlap.
        _remoteCamera.HorizontalAlignment = right ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        // The filter accepts every speaker.
        _speakers.Attach(speakers, _ => true);
    }

    public void DetachSpeakers() => _speakers.Detach();

    public void SetHostSpeaker(Speaker speaker) => _hostSpeaker = speaker;

    /// <summary>
    /// Someone else presenting: a read-only banner and no input. This side presenting: a
    /// placeholder and the stop button. (null, false): normal control.
    /// </summary>
    public void SetPresenter(string? presenterName, bool isMine)
    {
        // Input is blocked both when someone else presents and when this side presents.
        _inputBlocked = presenterName is not null || isMine;
        // The text is built even when presenterName is null; the banner is hidden in that case.
        _presenterText.Text = $"Sunum: {presenterName} · yalnızca izleme";
        _presenterBanner.IsVisible = presenterName is not null && !isMine;
        _presentingPlaceholder.IsVisible = isMine;
        _stopPresentingButton.IsVisible = isMine;
        // ReleaseHeld does not check _inputBlocked, so the Up events still reach the host after
        // input is blocked.
        if (_inputBlocked) ReleaseHeld();
    }

    public void SetMutedForAll(bool muted) => _mutedBadge.IsVisible = muted;

    public void SetParticipantsProvider(Func<IReadOnlyList<ParticipantEntry>> participants)
    {
        _participants = participants;
        _participantsButton.IsVisible = true;
    }

    public void SetMeetingSource(Func<IReadOnlyList<Speaker>> participants, Func<Speaker, bool> micOff) =>
        MeetingView.SetSource(participants, micOff);

    private void ToggleMeetingView()
    {
        var open = !MeetingView.IsVisible;
        MeetingView.IsVisible = open;
        _meetingButton.Classes.Set("primary", open);
        MeetingViewChanged?.Invoke(open);
    }

    private void FillParticipants(StackPanel panel)
    {
        panel.Children.Clear();
        // If no provider has been set, the flyout opens empty.
        foreach (var entry in _participants?.Invoke() ?? [])
        {
            var name = new TextBlock
            {
                Text = entry.IsHost ? $"{entry.Speaker.Name} (ev sahibi)" : entry.Speaker.Name,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The entries are always shown as remote users, so each one gets a local-mute box.
            var audio = new ParticipantAudioButton(entry.Speaker, isLocalUser: false, entry.MuteForAll)
            {
                Padding = new Thickness(7, 4),
                VerticalAlignment = VerticalAlignment.Center,
            };
            audio.Classes.Add("ghost");
            DockPanel.SetDock(audio, Dock.Right);
            panel.Children.Add(new DockPanel { Children = { audio, name } });
        }
    }

    private void OpenChat()
    {
        // A closed chat window is no longer visible, so a new one is created rather than reopening
        // the closed one.
        if (_chatWindow is not { IsVisible: true })
        {
            _chatWindow = new ChatWindow(_localDeviceId, _session.PeerId);
            _chatWindow.SendMessageRequested += text => _session.SendChatAsync(text, _localDeviceId);
            _chatWindow.Show();
        }
        else _chatWindow.Activate();
    }

    /// <summary>An incoming message opens the chat, so it is never lost for lack of a window.</summary>
    private void ShowChat(ChatMessageData msg)
    {
        // OpenChat always leaves _chatWindow set, so the null-forgiving operator holds.
        OpenChat();
        _chatWindow!.ReceiveMessage(msg);
    }

    private void UpdateHostMeter()
    {
        // The host's camera tile is outlined while the host speaks.
        var speaking = _hostSpeaker is { } host && host.Meter.Read(Environment.TickCount64, _bands).Speaking;
        _remoteCamera.BorderThickness = new Thickness(speaking ? 2 : 0);
        _hostText.Foreground = speaking ? new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E))
            : RequestedThemeVariant == ThemeVariant.Light ? Brushes.Black : Brushes.White;
    }

    private void QueuePointer(PointerEventArgs e, MouseAction action, int scrollDelta = 0)
    {
        // Pointer input needs the frame size to map positions, so it is dropped until the first
        // frame arrives.
        if (_inputBlocked || _fbWidth == 0) return;
        var (x, y) = MapToFramebuffer(e.GetPosition(_screenHost), _screenHost.Bounds.Size, _fbWidth, _fbHeight);
        switch (action)
        {
            // The Up action for each pressed button is recorded so it can be sent if the window
            // loses focus mid-press.
            case MouseAction.LeftDown: _heldButtons.Add(MouseAction.LeftUp); break;
            case MouseAction.RightDown: _heldButtons.Add(MouseAction.RightUp); break;
            case MouseAction.MiddleDown: _heldButtons.Add(MouseAction.MiddleUp); break;
            case MouseAction.LeftUp or MouseAction.RightUp or MouseAction.MiddleUp: _heldButtons.Remove(action); break;
        }
        (_lastX, _lastY) = (x, y);
        // The channel is unbounded, so TryWrite only fails once the writer has been completed on
        // close.
        _input.Writer.TryWrite(new MouseEventMessage { X = x, Y = y, Action = action, ScrollDelta = scrollDelta });
        e.Handled = true;
    }

    private void QueueKey(KeyEventArgs e, bool down)
    {
        // Keys typed into a toolbar flyout (the volume slider) stay local.
        if (_inputBlocked || e.Source is Visual v && v.GetVisualRoot() != this) return;
        var vk = KeyMapper.ToVirtualKey(e.Key);
        // Keys with no mapping are neither sent nor marked handled, so they keep working locally.
        if (vk == 0) return;
        if (down) _heldKeys.Add(vk);
        else _heldKeys.Remove(vk);
        _input.Writer.TryWrite(new KeyboardEventMessage { VirtualKeyCode = vk, IsKeyDown = down });
        e.Handled = true;
    }

    private void ReleaseHeld()
    {
        // An Up is sent for every held key, then every held button at the last pointer position,
        // and both sets are cleared.
        foreach (var vk in _heldKeys) _input.Writer.TryWrite(new KeyboardEventMessage { VirtualKeyCode = vk, IsKeyDown = false });
        foreach (var up in _heldButtons) _input.Writer.TryWrite(new MouseEventMessage { Action = up, X = _lastX, Y = _lastY });
        _heldKeys.Clear();
        _heldButtons.Clear();
    }

    private async Task PumpInputAsync()
    {
        try
        {
            await foreach (var item in _input.Reader.ReadAllAsync(_cts.Token))
            {
                var current = item;
                // A move directly followed by another move is superseded by it.
                while (current is MouseEventMessage { Action: MouseAction.Move }
                       && _input.Reader.TryPeek(out var next) && next is MouseEventMessage { Action: MouseAction.Move })
                    _input.Reader.TryRead(out current);
                // Only mouse and keyboard messages are ever written to the channel, so the cast
                // holds.
                if (current is MouseEventMessage mouse) await _session.SendMouseEventAsync(mouse, _cts.Token);
                else await _session.SendKeyboardEventAsync((KeyboardEventMessage)current!, _cts.Token);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException
                                      or InvalidOperationException)
        {
            // The session is ending; the window is closed by its owner.
        }
    }

    private static Button ToolButton(string text, Func<Task> onClick)
    {
        var button = new Button
        {
            Content = text,
            FontSize = 12,
            Padding = new Thickness(10, 4),
            Focusable = false,
            Classes = { "ghost" },
        };
        button.Click += async (_, _) => await onClick();
        return button;
    }

    private static void SetToggle(Button button, bool active, string onText, string offText)
    {
        button.Content = active ? onText : offText;
        // The "danger" class is present exactly while the toggle is active.
        button.Classes.Set("danger", active);
    }

    private static Border Banner(TextBlock text, Color color) => new()
    {
        IsVisible = false,
        Padding = new Thickness(14, 6),
        Background = new SolidColorBrush(color),
        Child = text,
    };
}
