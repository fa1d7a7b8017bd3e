/*
 * Shows a small always-on-top bar on the presenter's screen that says who the screen is shared
 * with and has a button that raises StopRequested. The window has no border and a transparent
 * background, and it takes its size from the rounded pill inside it. Once it opens, it moves
 * itself to the top centre of the primary screen's working area.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelneTor.Client.Views;

/// <summary>
/// Sunum yapan tarafta her zaman üstte duran, odak almayan ve görev çubuğunda
/// görünmeyen şeffaf "Sunumu bitir" çubuğu.
/// </summary>
public sealed class PresentingBarWindow : Window
{
    public event Action? StopRequested;

    public PresentingBarWindow(string audience)
    {
        Title = "BelneTor sunum";
        SystemDecorations = SystemDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false; // odağa asla dokunma
        CanResize = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        // Manual placement keeps the position set in the Opened handler.
        WindowStartupLocation = WindowStartupLocation.Manual;

        var stopButton = new Button
        {
            Content = "Sunumu bitir",
            Classes = { "danger" },
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(12, 5),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The bar only reports the request; closing it is up to the subscriber.
        stopButton.Click += (_, _) => StopRequested?.Invoke();

        var pill = new Border
        {
            Margin = new Thickness(8),
            Padding = new Thickness(14, 6, 6, 6),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(242, 0x0e, 0x12, 0x1c)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0xcc, 0x3b, 0x82, 0xf6)),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 6 18 0 #80000000"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new Ellipse
                    {
                        Width = 9,
                        Height = 9,
                        VerticalAlignment = VerticalAlignment.Center,
                        Fill = new SolidColorBrush(Color.FromRgb(0xef, 0x44, 0x44)),
                    },
                    new TextBlock
                    {
                        Text = $"Ekranın {audience} paylaşılıyor",
                        FontSize = 13,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    stopButton,
                },
            },
        };
        Content = pill;

        // The position is set here because ClientSize is only known after the window has been
        // sized to its content.
        Opened += (_, _) =>
        {
            // Birincil ekranın çalışma alanının üst-ortasına, 8 mantıksal px aşağıya.
            // With no primary screen the bar keeps its default position.
            if (Screens.Primary is not { } screen) return;
            var work = screen.WorkingArea;
            // Turns the logical width into physical pixels, rounding up. For example, a width of
            // 300 at a scaling of 1.5 gives 450 px, so on a working area 1920 px wide at X 0 the
            // bar goes to X 735 and to work.Y plus 12 px.
            var widthPx = (int)Math.Ceiling(ClientSize.Width * screen.Scaling);
            Position = new PixelPoint(
                work.X + (work.Width - widthPx) / 2,
                work.Y + (int)(8 * screen.Scaling));
        };
    }
}
