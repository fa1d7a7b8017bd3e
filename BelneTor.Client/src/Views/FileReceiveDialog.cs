using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelneTor.Client.Views;

/// <summary>Gelen dosya isteği: kabul / ret.</summary>
public sealed class FileReceiveDialog : Window
{
    /// <summary>
    /// The index is how many times the size was divided by 1024, so TB is the largest unit.
    /// </summary>
    private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB"];

    /// <summary>True only after "Kabul et"; the caller checks it together with the dialog result.</summary>
    public bool Accepted { get; private set; }

    public FileReceiveDialog(string peerId, string fileName, long fileSize)
    {
        Title = "BelneTor — Dosya alımı";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x11, 0x16, 0x22));

        var deny = new Button { Content = "Reddet", Classes = { "ghost" } };
        var accept = new Button { Content = "Kabul et", Classes = { "primary" } };
        deny.Click += (_, _) => Close(false);
        accept.Click += (_, _) =>
        {
            Accepted = true;
            Close(true);
        };

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    // The peer ID is shown exactly as passed, without the digit grouping used in
                    // ConnectionRequestWindow.
                    Text = $"{peerId} sana bir dosya göndermek istiyor",
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                },
                // The name comes from the peer, so a long one is cut rather than stretching the dialog.
                new TextBlock
                {
                    Text = fileName,
                    FontSize = 12,
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
                new TextBlock { Text = FormatFileSize(fileSize), FontSize = 12, Foreground = Brushes.Gray },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Margin = new Thickness(0, 8, 0, 0),
                    Children = { deny, accept },
                },
            },
        };
        KeyDown += (_, e) =>
        {
            // Escape returns false, the same as Reddet. Unlike ConnectionRequestWindow, it does
            // not return null.
            if (e.Key == Key.Escape) Close(false);
        };
    }

    /// <summary>Base-1024 size text: 1536 gives "1.5 KB"; a negative size gives "0 B".</summary>
    public static string FormatFileSize(long bytes)
    {
        // Negative byte counts are clamped to 0 before any division.
        double size = Math.Max(0, bytes);
        var unit = 0;
        // The loop stops at TB, so 2048 TB stays "2048 TB" instead of indexing past the array.
        while (size >= 1024 && unit < Units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        // "0.#" keeps at most one rounded decimal: 1536 gives 1.5 KB and 1024 gives "1 KB". The
        // separator follows the current culture, so it may print as a comma.
        return $"{size:0.#} {Units[unit]}";
    }
}
