/*
 * Collects a nine-digit device address, an optional alias and an optional MAC address in a modal
 * window. The window closes with true only after both checks pass. Pressing Enter or Escape in the
 * ID or alias box calls the same handlers as the buttons. Callers read DeviceId, DeviceAlias and
 * DeviceMac once the dialog has closed with true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using BelneTor.Core.Services;
using System.Linq;

namespace BelneTor.Client.Views;

public partial class AddDeviceDialog : Window
{
    public string DeviceId { get; private set; } = string.Empty;
    public string DeviceAlias { get; private set; } = string.Empty;
    public string? DeviceMac { get; private set; }

    public AddDeviceDialog()
    {
        InitializeComponent();
        // Focus moves to the ID box when the window opens, so typing starts there.
        Opened += (_, _) => DeviceIdInput.Focus();
        DeviceIdInput.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Add_Click(null, new RoutedEventArgs());
            if (e.Key == Key.Escape) Cancel_Click(null, new RoutedEventArgs());
        };
        AliasInput.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) Add_Click(null, new RoutedEventArgs());
            if (e.Key == Key.Escape) Cancel_Click(null, new RoutedEventArgs());
        };
    }

    private void Add_Click(object? sender, RoutedEventArgs e)
    {
        // Spaces and hyphens are removed, so "123 456-789" becomes "123456789" and passes the
        // nine-digit check.
        var id = (DeviceIdInput.Text ?? "").Trim().Replace(" ", "").Replace("-", "");
        
        // char.IsDigit also accepts decimal digits from other Unicode scripts, not only ASCII 0-9.
        if (id.Length != 9 || !id.All(char.IsDigit))
        {
            ErrorText.Text = "Cihaz adresi 9 haneli bir sayı olmalıdır.";
            ErrorText.IsVisible = true;
            return;
        }

        var mac = (MacInput.Text ?? "").Trim();
        // A blank MAC field is allowed and is stored as null below.
        if (!string.IsNullOrEmpty(mac) && !WakeOnLanService.IsValidMacAddress(mac))
        {
            ErrorText.Text = "Geçersiz MAC adresi formatı (örn: AA:BB:CC:DD:EE:FF)";
            ErrorText.IsVisible = true;
            return;
        }

        DeviceId = id;
        DeviceAlias = (AliasInput.Text ?? "").Trim();
        DeviceMac = string.IsNullOrEmpty(mac) ? null : mac;
        Close(true);
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts dragging the window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
