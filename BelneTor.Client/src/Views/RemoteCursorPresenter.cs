using System;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using BelneTor.Client.Services;

namespace BelneTor.Client.Views;

/// <summary>
/// Ev sahibinde fareyi kimin kullandığını gösterir: imlecin yanında küçük bir ad etiketi.
/// Son hareketten yaklaşık 2 saniye sonra kaybolur.
/// </summary>
public sealed class RemoteCursorPresenter : IDisposable
{
    private const long FadeAfterMs = 2000;

    /// <summary>
    /// NotifyActivity runs on the receive thread and Update on the UI thread, while Register and
    /// Remove are not tied to either thread.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _labels = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private Window? _badge;
    private TextBlock? _text;
    private volatile string? _activePeer;
    private long _lastActivity;
    /// <summary>
    /// The value is 1 while a UI post is pending and 0 otherwise, so at most one post is queued.
    /// </summary>
    private int _posted;

    public RemoteCursorPresenter()
    {
        _timer.Tick += (_, _) => Update();
    }

    public void Register(string peerId, string name, string deviceIdText) =>
        _labels[peerId] = string.IsNullOrEmpty(name) ? deviceIdText : name;

    /// <summary>Called on the receive thread after each applied remote mouse event.</summary>
    public void NotifyActivity(string peerId)
    {
        _activePeer = peerId;
        Volatile.Write(ref _lastActivity, Environment.TickCount64);
        // Coalesced: one post at a time, however fast the mouse events come.
        if (Interlocked.Exchange(ref _posted, 1) == 0)
            Dispatcher.UIThread.Post(() =>
            {
                // This is cleared before Update runs, so activity that arrives during Update
                // queues a new post instead of being lost.
                Volatile.Write(ref _posted, 0);
                if (!_timer.IsEnabled) _timer.Start();
                Update();
            });
    }

    public void Remove(string peerId)
    {
        _labels.TryRemove(peerId, out _);
        // The timer and the badge window may only be touched on the UI thread, so hiding is posted
        // there.
        if (_activePeer == peerId) Dispatcher.UIThread.Post(HideAll);
    }

    public void HideAll()
    {
        _activePeer = null;
        _timer.Stop();
        _badge?.Hide();
    }

    public void Dispose()
    {
        _timer.Stop();
        _badge?.Close();
        _badge = null;
    }

    private void Update()
    {
        var peer = _activePeer;
        if (peer is null || !_labels.TryGetValue(peer, out var label)
            || Environment.TickCount64 - Volatile.Read(ref _lastActivity) > FadeAfterMs)
        {
            HideAll();
            return;
        }
        // The badge window is created on first use and reused afterwards; HideAll only hides it.
        if (_badge is null) CreateBadge();
        _text!.Text = $"{label} fareyi kullanıyor";
        _badge!.Position = BadgePosition(_badge);
        if (!_badge.IsVisible) _badge.Show();
    }

    /// <summary>Beside the pointer; at the top-right of the working area when the pointer position is unknown.</summary>
    private static PixelPoint BadgePosition(Window badge)
    {
        var screen = badge.Screens.Primary;
        // The offset of (18, 22) puts the label below and to the right of the pointer position.
        if (PointerPosition() is { } p) return new PixelPoint(p.X + 18, p.Y + 22);
        // With neither a pointer position nor a primary screen, the badge goes to (0, 0).
        if (screen is null) return default;
        var area = screen.WorkingArea;
        // The badge starts 260 logical px left of the right edge, which is 520 px at scaling 2.
        return new PixelPoint(area.Right - (int)(260 * screen.Scaling), area.Y + (int)(16 * screen.Scaling));
    }

    private static PixelPoint? PointerPosition() =>
        X11Cursor.TryGetState(out var x, out var y, out _) ? new PixelPoint(x, y) : null;

    private void CreateBadge()
    {
        _text = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White };
        _badge = new Window
        {
            SystemDecorations = SystemDecorations.None,
            SizeToContent = SizeToContent.WidthAndHeight,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            CanResize = false,
            IsHitTestVisible = false,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            WindowStartupLocation = WindowStartupLocation.Manual,
            Content = new Border
            {
                Padding = new Thickness(8, 3),
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x25, 0x63, 0xEB)),
                Child = _text,
            },
        };
    }
}
