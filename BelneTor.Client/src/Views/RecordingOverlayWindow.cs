using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelneTor.Client.Views;

/// <summary>
/// Kayıt sürerken ekranın üstünde duran küçük gösterge: ● süre, duraklat ve durdur. Ana pencere kayıtta
/// simge durumunda olduğundan kayıt buradan da yönetilir; pencere sürüklenerek taşınabilir.
/// </summary>
public sealed class RecordingOverlayWindow : Window
{
    /// <summary>
    /// Logical pixels; at scaling 2 the overlay sits 24 px below the top of the working area.
    /// </summary>
    private const int EdgeMargin = 12;

    private readonly TextBlock _dot;
    private readonly TextBlock _time;
    private readonly Button _pause;

    /// <summary>Duraklat / devam et düğmesi.</summary>
    public event Action? PauseClicked;
    /// <summary>Durdur düğmesi.</summary>
    public event Action? StopClicked;

    public RecordingOverlayWindow()
    {
        Title = "Ekran kaydı";
        SizeToContent = SizeToContent.WidthAndHeight;
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        // Opening the overlay leaves keyboard focus with whatever window is being recorded.
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = false;
        Background = new SolidColorBrush(Color.FromArgb(0xE6, 0x0B, 0x0D, 0x12));
        // With manual placement, the Position set by PlaceTopCenter on Opened is not overridden by
        // a startup location.
        WindowStartupLocation = WindowStartupLocation.Manual;

        _dot = new TextBlock
        {
            Text = "●",
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The minimum width keeps the overlay from shrinking and the buttons from shifting as the
        // digits of the time change.
        _time = new TextBlock
        {
            Text = "00:00",
            FontSize = 13,
            Foreground = Brushes.White,
            MinWidth = 48,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _pause = MakeButton("Duraklat", () => PauseClicked?.Invoke());

        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(10, 6),
            Children = { _dot, _time, _pause, MakeButton("Durdur", () => StopClicked?.Invoke()) },
        };

        // Undecorated, so the window is dragged by its body.
        PointerPressed += (_, e) =>
        {
            // Only the left button drags the window; right and middle presses do nothing.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
        Opened += (_, _) => PlaceTopCenter();
    }

    private static Button MakeButton(string text, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            FontSize = 12,
            Padding = new Thickness(8, 2),
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Duraklatılınca nokta söner ve düğme "Devam Et" olur.</summary>
    public void SetPaused(bool paused)
    {
        // Only the look changes here; the time text stays as it was until UpdateTime is called
        // again.
        _dot.Opacity = paused ? 0.35 : 1.0;
        _time.Foreground = paused ? Brushes.Gray : Brushes.White;
        _pause.Content = paused ? "Devam Et" : "Duraklat";
    }

    /// <summary>
    /// The text is shown as given, so the caller does the formatting.
    /// </summary>
    public void UpdateTime(string text) => _time.Text = text;

    private void PlaceTopCenter()
    {
        var screen = Screens.Primary;
        if (screen is null) return;
        var area = screen.WorkingArea;
        // Bounds is in DIPs while WorkingArea is in physical pixels.
        var w = (int)(Bounds.Width * screen.Scaling);
        // Math.Max keeps an overlay wider than the work area at its left edge. For example, a 400
        // DIP width at scaling 1.5 is 600 px, so on a 1920 px area at X 0 the overlay lands at X
        // 660, Y 18.
        Position = new PixelPoint(area.X + Math.Max(0, (area.Width - w) / 2), area.Y + (int)(EdgeMargin * screen.Scaling));
    }
}
