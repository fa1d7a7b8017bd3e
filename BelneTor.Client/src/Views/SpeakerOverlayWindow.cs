using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BelneTor.Client.Services;

namespace BelneTor.Client.Views;

/// <summary>
/// Ev sahibinin masaüstünde konuşan göstergesi: her zaman üstte, odak almayan, şeffaf,
/// çalışma alanının sol ya da sağ alt köşesinde.
/// </summary>
public sealed class SpeakerOverlayWindow : Window
{
    private const int EdgeMargin = 16;
    private const double OverlayWidth = 320;
    private const double OverlayHeight = 260;

    private readonly SpeakerStrip _strip;
    private bool _right;

    public SpeakerOverlayWindow(SpeakerRegistry speakers, bool right)
    {
        Title = "BelneTor konuşanlar";
        SystemDecorations = SystemDecorations.None;
        Background = Brushes.Transparent;
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        CanResize = false;
        // Neither the window nor the strip takes pointer hits, and ShowActivated false keeps the
        // window from taking focus when it is shown.
        IsHitTestVisible = false;
        Width = OverlayWidth;
        Height = OverlayHeight;
        WindowStartupLocation = WindowStartupLocation.Manual;

        _strip = new SpeakerStrip { VerticalAlignment = VerticalAlignment.Bottom };
        _strip.Attach(speakers, _ => true);
        Content = _strip;
        SetCorner(right);

        // SetCorner in the constructor skips Place because the window is not yet visible, so the
        // first placement happens here.
        Opened += (_, _) => Place();
        // Detach stops the strip's polling timer when the window closes.
        Closed += (_, _) => _strip.Detach();
    }

    public void SetCorner(bool right)
    {
        _right = right;
        _strip.AlignRows(right ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        if (IsVisible) Place();
    }

    private void Place()
    {
        var screen = Screens.Primary;
        // Primary is the only screen used. If the platform reports none, the window stays where it
        // was last put.
        if (screen is null) return;
        var area = screen.WorkingArea;
        var scale = screen.Scaling;
        // WorkingArea is in physical pixels, the window size in DIPs.
        var w = (int)(OverlayWidth * scale);
        var h = (int)(OverlayHeight * scale);
        var margin = (int)(EdgeMargin * scale);
        var x = _right ? area.Right - w - margin : area.X + margin;
        // At scale 1.5 the window is 480 × 390 pixels with a 24-pixel margin, so on a work area
        // ending at x 1920 the right corner gives x 1416. Max keeps the top edge inside a work
        // area shorter than the window.
        Position = new PixelPoint(x, Math.Max(area.Y, area.Bottom - h - margin));
    }
}
