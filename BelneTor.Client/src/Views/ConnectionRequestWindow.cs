using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BelneTor.Core;

namespace BelneTor.Client.Views;

/// <summary>
/// Gelen bağlantı isteği: kabul / ret, geri sayımla. Süre dolarsa istek reddedilmiş sayılır.
/// </summary>
public sealed class ConnectionRequestWindow : Window
{
    private readonly DispatcherTimer _timer;
    private int _remaining;

    /// <summary>True only after "Kabul et"; the caller checks it together with the dialog result.</summary>
    public bool Accepted { get; private set; }

    public ConnectionRequestWindow(string sourceId, int timeoutSeconds)
    {
        Title = "BelneTor — Bağlantı isteği";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0x11, 0x16, 0x22));
        // A timeout of 0 or less still shows once, then closes on the first tick one second after
        // opening.
        _remaining = timeoutSeconds;

        var countdown = new TextBlock { FontSize = 12, Foreground = Brushes.Gray };
        var deny = new Button { Content = "Reddet", Classes = { "ghost" } };
        var accept = new Button { Content = "Kabul et", Classes = { "primary" } };
        // Deny returns false, while timeout and Escape return null. Accepted stays false in all
        // three cases.
        deny.Click += (_, _) => Close(false);
        accept.Click += (_, _) =>
        {
            Accepted = true;
            Close(true);
        };

        Content = new StackPanel
        {
            Margin = new Thickness(24, 20),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = $"{FormatId(sourceId)} bu bilgisayara bağlanmak istiyor",
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                },
                countdown,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children = { deny, accept },
                },
            },
        };

        void ShowRemaining() => countdown.Text = $"{_remaining} saniye içinde yanıt verilmezse reddedilecek";
        ShowRemaining();
        // Each tick takes one second off the count, and the text shows whole seconds.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            // A null result is a denial at the caller, same as Escape.
            if (--_remaining <= 0) Close(null);
            else ShowRemaining();
        };
        // The timer starts only once the window is shown, so no time runs out before the user can
        // see it. Stopping it on Closed keeps ticks from calling Close again.
        Opened += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close(null);
        };
    }

    /// <summary>
    /// This matches ChatWindow.FormatId: an ID with DeviceId.Length digits is split into three
    /// groups, and any other input is shown unchanged.
    /// </summary>
    private static string FormatId(string id)
    {
        var digits = id.Replace("-", "").Replace(" ", "");
        return digits.Length == DeviceId.Length
            ? $"{digits[..3]} {digits[3..6]} {digits[6..]}"
            : id;
    }
}
