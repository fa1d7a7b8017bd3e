/*
 * Shows a dialog with a title, a message and one button per given choice. Clicking a button closes
 * the window with that choice's Key as the result, and Escape closes it with null. Dragging the
 * title bar moves the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace BelneTor.Client.Views;

/// <summary>Bir onay penceresindeki seçim (ör. Kaydet / Kaydetme / İptal).</summary>
public sealed record ConfirmChoice(string Key, string Label, bool IsPrimary = false);

public partial class ConfirmDialog : Window
{
    /// <summary>
    /// Leaves the button panel empty and attaches no Escape handler.
    /// </summary>
    public ConfirmDialog()
    {
        InitializeComponent();
    }

    /// <summary>Her seçim bir düğmedir; pencere seçilenin Key değeriyle kapanır.</summary>
    public ConfirmDialog(string title, string message, ConfirmChoice[] choices)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        foreach (var choice in choices)
        {
            var button = new Button { Content = choice.Label };
            if (choice.IsPrimary) button.Classes.Add("primary");
            // A foreach variable is fresh on each pass, so each lambda returns its own choice's
            // Key.
            button.Click += (_, _) => Close(choice.Key);
            ButtonPanel.Children.Add(button);
        }
        KeyDown += ConfirmDialog_OnKeyDown;
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void ConfirmDialog_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape = seçim yapmadan kapat
        if (e.Key == Key.Escape) Close(null);
    }
}
