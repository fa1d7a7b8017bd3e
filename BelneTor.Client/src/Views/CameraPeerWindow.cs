/*
 * Shows one participant's camera frames in a small always-on-top window, scaled uniformly over a
 * black background with a name badge in the lower-left corner. When opened, the window places
 * itself in the bottom-right of the primary screen's working area and is pushed upward according
 * to its slot index. ShowFrame swaps in each new bitmap and disposes the previous one, and closing
 * clears and disposes the last one, so the window owns every bitmap handed to it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace BelneTor.Client.Views;

/// <summary>
/// Küçük kamera penceresi: bir katılımcının kamera karesi. Ekranın sağ alt köşesine,
/// sıra numarasına göre aşağıdan yukarıya üst üste dizilir.
/// </summary>
public sealed class CameraPeerWindow : Window
{
    private const int EdgeMargin = 16;

    private readonly Image _image;
    /// <summary>
    /// Stacking index: slot 0 sits lowest, and each higher slot moves up by one window height plus
    /// an 8-unit gap.
    /// </summary>
    private readonly int _slot;

    /// <summary>Gösterilen son kare; yenisi gelince ya da pencere kapanınca serbest bırakılır.</summary>
    private Bitmap? _current;

    public CameraPeerWindow(string participant, int slot)
    {
        _slot = slot;
        Title = $"Kamera — {participant}";
        Width = 320;
        Height = 196;
        MinWidth = 160;
        MinHeight = 100;
        Topmost = true;
        // Opening without activation and without a taskbar entry keeps the window from taking
        // focus.
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = true;
        Background = Brushes.Black;
        // Manual placement lets PlaceBottomRight set Position once the window has opened.
        WindowStartupLocation = WindowStartupLocation.Manual;

        _image = new Image { Stretch = Stretch.Uniform };

        var label = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xB3, 0x0B, 0x0D, 0x12)),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(7, 2),
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = new TextBlock
            {
                Text = participant,
                FontSize = 11,
                Foreground = Brushes.White,
                MaxWidth = 260,
                TextTrimming = TextTrimming.CharacterEllipsis,
            },
        };

        Content = new Grid
        {
            Children = { _image, label },
        };

        Opened += (_, _) => PlaceBottomRight();
        Closed += (_, _) =>
        {
            // Önce kareyi görüntüden çıkar, sonra serbest bırak.
            _image.Source = null;
            _current?.Dispose();
            _current = null;
        };
    }

    /// <summary>En son çerçeveyi gösterir; bir öncekini (artık gösterilmeyen) serbest bırakır.</summary>
    public void ShowFrame(Bitmap bitmap)
    {
        // The new bitmap is assigned before the old one is disposed, so the Image never points at
        // a disposed bitmap.
        var previous = _current;
        _current = bitmap;
        _image.Source = bitmap;
        previous?.Dispose();
    }

    private void PlaceBottomRight()
    {
        var screen = Screens.Primary;
        if (screen is null) return;

        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        // Width, Height and the margins are scaled to pixels to match WorkingArea. For example, at
        // scale 1.5, h is 294 and the margin is 24, and slot 1 sits a further 294+12 pixels up.
        var w = (int)(Width * scale);
        var h = (int)(Height * scale);
        var x = area.Right - w - (int)(EdgeMargin * scale);
        var y = area.Bottom - h - (int)(EdgeMargin * scale) - _slot * (h + (int)(8 * scale));
        // Clamping keeps the top-left corner inside the working area when a high slot would push
        // it past the top.
        Position = new PixelPoint(Math.Max(area.X, x), Math.Max(area.Y, y));
    }
}
