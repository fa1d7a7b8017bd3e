/*
 * Shows a remote presenter's screen in a watch-only window, with a top bar holding a revoke button
 * and a speaker strip laid over the picture. Each call to Present copies changed pixels from a
 * RemoteFramebuffer into a WriteableBitmap, and builds a new bitmap whenever the framebuffer
 * reports a new shape generation. The user cannot close the window directly: a close attempt is
 * cancelled and raised as RevokeRequested instead. Only CloseByCode really closes it; it also
 * detaches the speaker strip and disposes the bitmap.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting.Unicode;
using Avalonia.Platform;
using BelneTor.Client.Services;

namespace BelneTor.Client.Views;

public sealed class PresentationViewWindow : Window
{
    private readonly Image _image;
    private readonly SpeakerStrip _speakers;
    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Holds the generation of the current bitmap; -1 matches no real frame shape yet.
    /// </summary>
    private int _generation = -1;
    /// <summary>
    /// Set only by CloseByCode, so the Closing handler lets that close go through.
    /// </summary>
    private bool _closingByCode;

    public event Action? RevokeRequested;

    public PresentationViewWindow(string presenterName, SpeakerRegistry speakers, bool speakersRight)
    {
        Title = "BelneTor — Sunum: " + presenterName;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://BelneTor/Assets/app.ico")));
        Width = 1280;
        Height = 760;
        MinWidth = 640;
        MinHeight = 400;
        Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0F, 0x17));

        _image = new Image { Stretch = Stretch.Uniform };
        _speakers = new SpeakerStrip
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(14),
        };

        var stopButton = new Button
        {
            Content = "Sunumu geri al",
            Classes = { "danger" },
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(12, 5),
            VerticalAlignment = VerticalAlignment.Center,
        };
        stopButton.Click += (_, _) => RevokeRequested?.Invoke();

        var bar = new Border
        {
            Padding = new Thickness(14, 8),
            Background = new SolidColorBrush(Color.FromRgb(0x11, 0x16, 0x22)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new DockPanel
            {
                Children =
                {
                    new TextBlock
                    {
                        Text = $"Sunum: {presenterName} · yalnızca izleme",
                        FontSize = 13,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
        };
        // DockPanel lays out children in order and the last one fills the remaining space, so the
        // docked button is inserted before the title text.
        DockPanel.SetDock(stopButton, Dock.Right);
        ((DockPanel)bar.Child).Children.Insert(0, stopButton);

        DockPanel.SetDock(bar, Dock.Top);

        if (speakersRight) _speakers.AlignRows(HorizontalAlignment.Right);
        // The filter accepts every speaker in the registry.
        _speakers.Attach(speakers, _ => true);

        var frame = new DockPanel();
        frame.Children.Add(bar);
        // One Grid cell holds both, so the bottom-aligned strip sits on top of the image.
        frame.Children.Add(new Grid { Children = { _image, _speakers } });
        Content = frame;

        Closing += (_, e) =>
        {
            if (_closingByCode) return;
            e.Cancel = true;
            RevokeRequested?.Invoke();
        };
    }

    public void CloseByCode()
    {
        _closingByCode = true;
        _speakers.Detach();
        Close();
        // Disposed after Close and set to null, so a later Present would build a fresh bitmap.
        _bitmap?.Dispose();
        _bitmap = null;
    }

    public void Present(RemoteFramebuffer screen)
    {
        var (width, height, generation) = screen.Shape;
        // A zero width means no frame has arrived yet, so there is nothing to draw.
        if (width == 0) return;

        var shapeChanged = false;
        if (_bitmap is null || generation != _generation)
        {
            _generation = generation;
            var old = _bitmap;
            // The new bitmap is given to the image before the old one is disposed, so the image
            // never shows a disposed bitmap. For example, when a 1920x1080 share becomes 1280x720,
            // the generation changes and a 1280x720 bitmap replaces the old one.
            _bitmap = new WriteableBitmap(
                new PixelSize(width, height),
                new Vector(96, 96),
                PixelFormat.Bgra8888,
                AlphaFormat.Opaque);
            _image.Source = _bitmap;
            old?.Dispose();
            shapeChanged = true;
        }

        bool copied;
        using (var lck = _bitmap!.Lock())
        {
            // shapeChanged is true only when the bitmap was created in this call.
            copied = screen.CopyChangedTo(lck.Address, lck.RowBytes, _generation, shapeChanged);
        }
        // The image is redrawn only when pixels were actually copied.
        if (copied) _image.InvalidateVisual();
    }
}
