/*
 * Runs the host-side floating panel for a sharing session, which lists connected peers, mirrors
 * permission toggles, shows elapsed time and drives presenter hand-off and chat. The window holds
 * no session logic: user actions leave as events (permissions, disconnects, chat sends, presenter
 * offers and revokes), and the caller pushes state back through AddPeer, RemovePeer,
 * ApplyPermissions, SetPresenterState and HandleIncomingChat. The window switches between a full
 * panel and a small ear on the screen edge; Collapse stores the panel position, and Expand
 * restores it after clamping it onto a working area. Each peer row and its buttons are tagged with
 * the peer ID, so removal, presenter buttons and disconnect clicks can find their peer.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using BelneTor.Client.Services;
using BelneTor.Core;
using BelneTor.Core.Protocol;

namespace BelneTor.Client.Views;

public partial class SessionControlWindow : Window
{
    private readonly DispatcherTimer _timer;
    private readonly DateTime _startTime;
    /// <summary>
    /// Present buttons keyed by peer ID, so SetPresenterState can relabel every row without walking
    /// the visual tree; CreatePeerRow adds entries and RemovePeer drops them.
    /// </summary>
    private readonly Dictionary<string, Button> _presentButtons = [];
    /// <summary>
    /// Peer ID to join time; TryAdd and TryRemove make AddPeer and RemovePeer ignore duplicates and
    /// unknown IDs. Only the keys and Count are read in this class.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _peers = [];
    private ChatWindow? _chatWindow;
    private readonly string _localDeviceId;
    /// <summary>
    /// Last presenter state pushed by SetPresenterState; a null presenter means nobody presents,
    /// which enables every offer button.
    /// </summary>
    private string? _presenter;
    private IReadOnlyCollection<string> _offered = Array.Empty<string>();

    // Collapsible panel sizes (DIP). The expanded panel sits in the bottom-right
    // corner; collapsing tucks it against the right edge, leaving a small ear.
    private const double PanelWidth = 280;
    private const double PanelHeight = 580;
    private const double EarWidth = 32;
    private const double EarHeight = 92;
    private const double EdgeMargin = 16;
    /// <summary>
    /// Vertical pointer travel, in physical pixels, below which an ear press still counts as a
    /// click rather than a drag.
    /// </summary>
    private const int EarDragThresholdPx = 6;

    private bool _collapsed;
    /// <summary>
    /// Panel position saved by Collapse; it stays null until the first collapse, and then Expand
    /// falls back to the bottom-right corner.
    /// </summary>
    private PixelPoint? _panelPosition;

    // Ear gestures: a quick click expands, a vertical drag moves the ear along
    // the screen edge.
    private bool _earPressed;
    private bool _earDragging;
    private PixelPoint _earPressPointer;
    /// <summary>
    /// Window top at press time; each drag position is this value plus the total pointer delta, not
    /// a sum of per-move steps.
    /// </summary>
    private int _earPressTop;

    public event Action<ConnectionPermissions>? PermissionsChanged;
    public event Action<string>? DisconnectPeerRequested;
    public event Action? DisconnectAllRequested;
    public event Func<string, string, Task>? ChatMessageSendRequested; // text, recipientId
    public event Action? FileTransferRequested;
    public event Action<string>? PresenterOfferRequested;
    public event Action? PresenterRevokeRequested;
    public event Action? MeetingViewRequested;

    /// <summary>
    /// The timer fires on the UI thread every second; for example, 75 seconds reads 01:15 and 3725
    /// seconds reads 01:02:05 once the hour format applies.
    /// </summary>
    public SessionControlWindow(string localDeviceId)
    {
        InitializeComponent();
        _localDeviceId = localDeviceId;
        _startTime = DateTime.UtcNow;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            var elapsed = DateTime.UtcNow - _startTime;
            TimerText.Text = elapsed.TotalHours >= 1
                ? elapsed.ToString(@"hh\:mm\:ss")
                : elapsed.ToString(@"mm\:ss");
        };
        _timer.Start();
        PositionBottomRight();
    }

    public void ApplyPermissions(ConnectionPermissions permissions)
    {
        // Each toggle follows one flag, so any flag missing from the value unchecks its toggle.
        PermScreenShare.IsChecked = permissions.HasFlag(ConnectionPermissions.ViewScreen);
        PermMouseControl.IsChecked = permissions.HasFlag(ConnectionPermissions.MouseControl);
        PermKeyboardControl.IsChecked = permissions.HasFlag(ConnectionPermissions.KeyboardControl);
        PermClipboard.IsChecked = permissions.HasFlag(ConnectionPermissions.Clipboard);
        PermFileTransfer.IsChecked = permissions.HasFlag(ConnectionPermissions.FileTransfer);
        PermAudio.IsChecked = permissions.HasFlag(ConnectionPermissions.Audio);
    }

    public void AddPeer(string peerId, string? name = null, Speaker? speaker = null, Action<bool>? muteForAll = null)
    {
        // A repeated ID returns early, so it neither adds a second row nor expands the panel.
        if (!_peers.TryAdd(peerId, DateTime.UtcNow)) return;

        var row = CreatePeerRow(peerId, name, speaker, muteForAll);
        PeerListPanel.Children.Add(row);
        UpdateHeader();
        // A new peer brings a collapsed panel back so the host sees the connection; if the panel
        // is already expanded, Expand returns at once.
        Expand();
    }

    public void RemovePeer(string peerId)
    {
        if (!_peers.TryRemove(peerId, out _)) return;

        // Rows are matched through the Border Tag set in CreatePeerRow; the break stops at the
        // first match found from the end.
        for (int i = PeerListPanel.Children.Count - 1; i >= 0; i--)
        {
            if (PeerListPanel.Children[i] is Border border && border.Tag is string id && id == peerId)
            {
                PeerListPanel.Children.RemoveAt(i);
                break;
            }
        }

        // Dropping the button keeps later SetPresenterState calls from updating a row that is no
        // longer shown.
        _presentButtons.Remove(peerId);
        UpdateHeader();
    }

    public int PeerCount => _peers.Count;

    private void UpdateHeader()
    {
        var count = _peers.Count;
        // The header shows a no-connection text at zero and otherwise the count; green marks live
        // connections and grey marks none.
        HeaderText.Text = count == 0 ? "Bağlantı Yok" : $"{count} Cihaz Bağlı";
        // The ear shows only the bare number, formatted with the invariant culture.
        EarCountText.Text = count.ToString(CultureInfo.InvariantCulture);
        ToolTip.SetTip(EarRoot, $"{HeaderText.Text}: açmak için tıkla, yerini değiştirmek için yukarı aşağı sürükle");
        HeaderText.Foreground = new SolidColorBrush(
            count > 0 ? Color.FromRgb(52, 211, 153) : Color.FromRgb(136, 136, 136));
    }

    /// <summary>
    /// Refreshes the host-side presentation control from the conference's
    /// presenter state: who is presenting, which viewers are awaiting approval.
    /// </summary>
    public void SetPresenterState(string? presenterId, IReadOnlyCollection<string> offered)
    {
        _presenter = presenterId;
        _offered = offered;
        // Every registered row is re-evaluated, because a change of presenter enables or disables
        // the offer buttons of all the other peers.
        foreach (var (peerId, button) in _presentButtons)
            UpdatePresentButton(peerId, button);
    }

    /// <summary>
    /// Checks run in order: the current presenter gets an enabled revoke button, a peer with a
    /// pending offer gets a disabled waiting button, and the rest get an offer button. A peer that
    /// is both presenter and offered shows revoke, because that check comes first.
    /// </summary>
    private void UpdatePresentButton(string peerId, Button button)
    {
        if (_presenter == peerId)
        {
            button.Content = "Geri al";
            button.IsEnabled = true;
            ToolTip.SetTip(button, "Sunumu geri al: herkes yine bu bilgisayarın ekranını görür");
        }
        else if (_offered.Contains(peerId))
        {
            button.Content = "Bekleniyor";
            button.IsEnabled = false;
            ToolTip.SetTip(button, "Katılımcının onayı bekleniyor");
        }
        else
        {
            button.Content = "Sunumu ver";
            // Only one presenter at a time: another offer waits until the
            // current presenter's presentation ends.
            button.IsEnabled = _presenter is null;
            ToolTip.SetTip(button, "Bu katılımcı onaylarsa herkes onun ekranını görür (yalnızca izleme)");
        }
    }

    private void PresentButton_Click(object? sender, RoutedEventArgs e)
    {
        // The peer ID comes from the button's Tag. Clicking the presenter's own button revokes,
        // and any other button raises an offer for that peer.
        if (sender is not Button { Tag: string peerId }) return;
        if (_presenter == peerId)
            PresenterRevokeRequested?.Invoke();
        else
            PresenterOfferRequested?.Invoke(peerId);
    }

    private Border CreatePeerRow(string peerId, string? name, Speaker? speaker, Action<bool>? muteForAll)
    {
        var border = new Border
        {
            Padding = new Avalonia.Thickness(14, 8, 14, 8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(42, 42, 42)),
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Tag = peerId
        };

        // Five columns: status dot, name and ID stack, optional audio control, present button,
        // disconnect button. The Auto audio column takes no width when no speaker is given.
        var grid = new Grid
        {
            ColumnDefinitions = Avalonia.Controls.ColumnDefinitions.Parse("Auto,*,Auto,Auto,Auto")
        };

        var dot = new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = new SolidColorBrush(Color.FromRgb(52, 211, 153)),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Avalonia.Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        // ID daima yazılır (aynı isimleri ayırt etmek için); ad varsa baş kısımda.
        var idText = new TextBlock
        {
            Text = FormatId(peerId),
            FontSize = string.IsNullOrEmpty(name) ? 12 : 10,
            FontWeight = string.IsNullOrEmpty(name) ? FontWeight.SemiBold : FontWeight.Normal,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New"),
            Foreground = new SolidColorBrush(Color.FromRgb(232, 232, 240)),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        var stack = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        if (!string.IsNullOrEmpty(name))
        {
            stack.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(232, 232, 240)),
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            });
        }
        stack.Children.Add(idText);

        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        // The audio control is added only with a speaker; muteForAll is passed through as given
        // and may be null.
        if (speaker is not null)
        {
            var audioButton = new ParticipantAudioButton(speaker, isLocalUser: false, muteForAll)
            {
                Padding = new Avalonia.Thickness(7, 4),
                Margin = new Avalonia.Thickness(6, 0, 0, 0),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            audioButton.Classes.Add("ghost");
            Grid.SetColumn(audioButton, 2);
            grid.Children.Add(audioButton);
        }

        var presentBtn = new Button
        {
            FontSize = 10,
            Padding = new Avalonia.Thickness(8, 3),
            Margin = new Avalonia.Thickness(6, 0, 6, 0),
            Tag = peerId,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        presentBtn.Classes.Add("ghost");
        presentBtn.Click += PresentButton_Click;
        // The indexer overwrites any earlier button for the same ID. The immediate
        // UpdatePresentButton call makes a peer who joins mid-presentation start with the right
        // label and enabled state.
        _presentButtons[peerId] = presentBtn;
        UpdatePresentButton(peerId, presentBtn);
        Grid.SetColumn(presentBtn, 3);
        grid.Children.Add(presentBtn);

        var discBtn = new Button
        {
            Content = "X",
            FontSize = 10,
            Tag = peerId
        };
        discBtn.Classes.Add("peer-disconnect");
        discBtn.Click += PeerDisconnect_Click;
        Grid.SetColumn(discBtn, 4);
        grid.Children.Add(discBtn);

        border.Child = grid;
        return border;
    }

    private void PeerDisconnect_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string peerId })
            DisconnectPeerRequested?.Invoke(peerId);
    }

    private static string FormatId(string id)
    {
        // Dashes and spaces are removed before the length check. A cleaned ID of DeviceId.Length
        // characters is split into groups of three, three and the rest; for example, "123-456-789"
        // would become "123 456 789" if that length were nine. Any other ID is returned unchanged,
        // dashes included.
        var clean = id.Replace("-", "").Replace(" ", "");
        if (clean.Length == DeviceId.Length)
            return $"{clean[..3]} {clean[3..6]} {clean[6..]}";
        return id;
    }

    private void PositionBottomRight()
    {
        var primary = Screens.Primary;
        // With no primary screen the position is left as it is.
        if (primary is null) return;
        var wa = primary.WorkingArea;
        var s = primary.Scaling;
        // Working areas are in physical pixels and panel sizes are in DIPs, so sizes are scaled
        // and rounded up. At scaling 1.5 the offsets are ceil(296 × 1.5) = 444 px from the right
        // and ceil(596 × 1.5) = 894 px from the bottom.
        Position = new PixelPoint(
            wa.Right - (int)Math.Ceiling((PanelWidth + EdgeMargin) * s),
            wa.Bottom - (int)Math.Ceiling((PanelHeight + EdgeMargin) * s));
    }

    /// <summary>
    /// Uses the primary screen when the point lies on no screen; the result can still be null.
    /// </summary>
    private Screen? ScreenAt(PixelPoint point) =>
        Screens.ScreenFromPoint(point) ?? Screens.Primary;

    /// <summary>
    /// Tucks the panel against the right edge of the screen it is showing on,
    /// leaving only the small ear. Remembers the panel position for Expand.
    /// </summary>
    public void Collapse()
    {
        if (_collapsed) return;
        _collapsed = true;
        // Saved before the window moves, so Expand can return to the panel's spot.
        _panelPosition = Position;

        var screen = ScreenAt(Position);
        var scale = screen?.Scaling ?? 1.0;
        // Keep the ear near where the panel was.
        var centerY = Position.Y + (int)(PanelHeight * scale / 2);

        ExpandedRoot.IsVisible = false;
        EarRoot.IsVisible = true;
        Width = EarWidth;
        Height = EarHeight;

        // Always above maximized remote-desktop windows: the ear is the user's
        // way back and the host's constant presence indicator.
        Topmost = true;

        if (screen is not null)
        {
            var wa = screen.WorkingArea;
            var earW = (int)Math.Ceiling(EarWidth * scale);
            var earH = (int)Math.Ceiling(EarHeight * scale);
            var x = wa.Right - earW;
            // Math.Max keeps the upper bound from falling below the lower one when the working
            // area is shorter than the ear, since Math.Clamp throws if min exceeds max.
            var y = Math.Clamp(centerY - earH / 2, wa.Y, Math.Max(wa.Y, wa.Bottom - earH));
            Position = new PixelPoint(x, y);
        }

        // Focusing the ear lets Ear_KeyDown receive Space or Enter right away.
        EarRoot.Focus();
    }

    public void Expand()
    {
        if (!_collapsed) return;
        _collapsed = false;

        EarRoot.IsVisible = false;
        ExpandedRoot.IsVisible = true;

        // Topmost is set only while collapsed, so the expanded panel behaves like an ordinary
        // window.
        Topmost = false;
        Width = PanelWidth;
        Height = PanelHeight;

        if (_panelPosition is not { } saved)
        {
            PositionBottomRight();
            return;
        }

        // Re-clamp onto a connected screen (monitor may have been unplugged
        // while collapsed), keeping the previous corner when possible.
        var screen = ScreenAt(saved);
        if (screen is null)
        {
            // With no screen to clamp against, the saved position is restored as is.
            Position = saved;
            return;
        }
        var wa = screen.WorkingArea;
        var s = screen.Scaling;
        var w = (int)Math.Ceiling(PanelWidth * s);
        var h = (int)Math.Ceiling(PanelHeight * s);
        // Both axes are clamped so the whole scaled panel fits inside the working area; a saved X
        // near the right edge is pulled left by up to the panel's pixel width.
        Position = new PixelPoint(
            Math.Clamp(saved.X, wa.X, Math.Max(wa.X, wa.Right - w)),
            Math.Clamp(saved.Y, wa.Y, Math.Max(wa.Y, wa.Bottom - h)));
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void MoveHandle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        e.Handled = true; // don't let the title bar handler kick in
        BeginMoveDrag(e);
    }

    private void Collapse_Click(object? sender, RoutedEventArgs e) => Collapse();

    // Ear gestures: a click expands, a drag moves the ear along its screen's
    // edge. Deltas are taken in screen coordinates, so they stay correct
    // while the window itself moves.
    private void Ear_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _earPressed = true;
        _earDragging = false;
        // Capturing the pointer keeps move and release events on the ear even when the pointer
        // leaves the small window.
        _earPressPointer = this.PointToScreen(e.GetPosition(this));
        _earPressTop = Position.Y;
        e.Pointer.Capture(EarRoot);
        e.Handled = true;
    }

    private void Ear_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_earPressed) return;
        var dy = this.PointToScreen(e.GetPosition(this)).Y - _earPressPointer.Y;
        // Jitter is ignored until the threshold is crossed, after which the gesture stays a drag.
        // For example, a press at Y 500 ignores a move to 504 and starts dragging at 507.
        if (!_earDragging && Math.Abs(dy) < EarDragThresholdPx) return;
        _earDragging = true;

        var screen = ScreenAt(Position);
        if (screen is null) return;
        var wa = screen.WorkingArea;
        var earH = (int)Math.Ceiling(EarHeight * screen.Scaling);
        // X is kept so the ear stays on its edge; only the vertical offset from the press is
        // applied, then clamped to the working area.
        Position = new PixelPoint(Position.X,
            Math.Clamp(_earPressTop + dy, wa.Y, Math.Max(wa.Y, wa.Bottom - earH)));
    }

    private void Ear_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_earPressed) return;
        // Read before the flags reset; only a press that never became a drag expands the panel.
        var clicked = !_earDragging;
        _earPressed = false;
        _earDragging = false;
        e.Pointer.Capture(null);
        if (clicked) Expand();
    }

    private void Ear_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Clears the gesture without expanding, so a later stray move or release does nothing.
        _earPressed = false;
        _earDragging = false;
    }

    private void Ear_KeyDown(object? sender, KeyEventArgs e)
    {
        // Space / Enter expand, so keyboard users can get the panel back.
        if (e.Key is Key.Space or Key.Enter)
        {
            e.Handled = true;
            Expand();
        }
    }

    private void ChatButton_Click(object? sender, RoutedEventArgs e)
    {
        // An existing chat window is reused only while it is visible; a closed or never-created
        // one is replaced. Text typed in it is raised with recipient "all", and with no subscriber
        // a completed task is returned.
        if (_chatWindow is not { IsVisible: true })
        {
            // Get someone ID (any connected client)
            var someoneId = _peers.Keys.FirstOrDefault() ?? "group";
            _chatWindow = new ChatWindow(_localDeviceId, someoneId);
            _chatWindow.SendMessageRequested += text =>
                ChatMessageSendRequested is not null ? ChatMessageSendRequested(text, "all") : Task.CompletedTask;
            _chatWindow.Show();
        }
        else
        {
            _chatWindow.Show();
            _chatWindow.Activate();
        }
    }

    public void HandleIncomingChat(ChatMessageData msg)
    {
        // Opens a chat window with the same wiring as ChatButton_Click when none is visible, so an
        // incoming message always has somewhere to show.
        if (_chatWindow is not { IsVisible: true })
        {
            var someoneId = _peers.Keys.FirstOrDefault() ?? "group";
            _chatWindow = new ChatWindow(_localDeviceId, someoneId);
            _chatWindow.SendMessageRequested += text =>
                ChatMessageSendRequested is not null ? ChatMessageSendRequested(text, "all") : Task.CompletedTask;
            _chatWindow.Show();
        }

        _chatWindow.ReceiveMessage(msg);

        // Activation brings the chat window forward so the host notices the new message.
        if (!_chatWindow.IsActive)
            _chatWindow.Activate();
    }

    private void FileTransferButton_Click(object? sender, RoutedEventArgs e)
    {
        FileTransferRequested?.Invoke();
    }

    private void MeetingView_Click(object? sender, RoutedEventArgs e)
    {
        MeetingViewRequested?.Invoke();
    }

    private void DisconnectAll_Click(object? sender, RoutedEventArgs e)
    {
        DisconnectAllRequested?.Invoke();
    }

    private void PermissionToggle_Changed(object? sender, RoutedEventArgs e)
    {
        // The whole flag set is rebuilt from all six toggles, so every change reports the complete
        // permission state. IsChecked is nullable and only true grants a flag, so an unset toggle
        // counts as denied.
        var permissions = ConnectionPermissions.None;

        if (PermScreenShare.IsChecked == true)
            permissions |= ConnectionPermissions.ViewScreen;
        if (PermMouseControl.IsChecked == true)
            permissions |= ConnectionPermissions.MouseControl;
        if (PermKeyboardControl.IsChecked == true)
            permissions |= ConnectionPermissions.KeyboardControl;
        if (PermClipboard.IsChecked == true)
            permissions |= ConnectionPermissions.Clipboard;
        if (PermFileTransfer.IsChecked == true)
            permissions |= ConnectionPermissions.FileTransfer;
        if (PermAudio.IsChecked == true)
            permissions |= ConnectionPermissions.Audio;

        PermissionsChanged?.Invoke(permissions);
    }

    public void StopAndClose()
    {
        _timer.Stop();
        _chatWindow?.Close();
        // Clearing the field before Close means OnClosed finds no chat window left to close.
        _chatWindow = null;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Repeats the cleanup for closes that do not go through StopAndClose, such as the user
        // closing the window directly.
        _timer.Stop();
        _chatWindow?.Close();
        _chatWindow = null;
        base.OnClosed(e);
    }
}
