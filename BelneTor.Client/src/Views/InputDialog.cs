/*
 * A modal text prompt: the caller supplies title, prompt and starting text, and the window closes
 * with the trimmed text on OK or Enter, or null on Cancel or Escape.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace BelneTor.Client.Views;

public partial class InputDialog : Window
{
    public InputDialog()
    {
        InitializeComponent();
    }

    public InputDialog(string title, string prompt, string defaultValue = "")
    {
        InitializeComponent();
        TitleText.Text = title;
        PromptText.Text = prompt;
        ValueInput.Text = defaultValue;

        // Focus and select on open so typing replaces the default value at once.
        Opened += (_, _) =>
        {
            ValueInput.Focus();
            ValueInput.SelectAll();
        };

        ValueInput.KeyDown += (_, e) =>
        {
            // Keys reuse the button handlers, so keyboard and mouse close with the same result.
            if (e.Key == Key.Enter) Ok_Click(null, new RoutedEventArgs());
            if (e.Key == Key.Escape) Cancel_Click(null, new RoutedEventArgs());
        };
    }

    private void Ok_Click(object? sender, RoutedEventArgs e)
    {
        // "  abc " returns "abc"; blank input returns an empty string, which callers can tell
        // apart from a cancel's null.
        Close(ValueInput.Text?.Trim());
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press on the title bar drags the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
