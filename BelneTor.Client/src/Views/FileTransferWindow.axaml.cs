/*
 * Shows a progress window for a single file transfer, either sending or receiving. Callers report
 * progress and the final result through UpdateProgress and SetCompleted, both of which post their
 * work to the UI thread. Once the transfer is marked completed, any later progress posts are
 * ignored. Closing the window before completion raises CancelRequested with the transfer id.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace BelneTor.Client.Views;

public partial class FileTransferWindow : Window
{
    /// <summary>
    /// Raised with the transfer id when the user cancels or closes the window before the transfer
    /// completes.
    /// </summary>
    public event Action<string>? CancelRequested;

    private readonly string _transferId;
    private readonly double _barMaxWidth;
    /// <summary>
    /// Set on the UI thread by SetCompleted; it blocks later progress updates and decides whether
    /// closing also cancels.
    /// </summary>
    private bool _completed;

    public string TransferId => _transferId;

    public FileTransferWindow(string transferId, string fileName, long fileSize, bool isSending)
    {
        InitializeComponent();
        _transferId = transferId;
        // Fill width at 100%; for example, 50% gives a fill 160 wide.
        _barMaxWidth = 320;

        TitleText.Text = isSending ? "Dosya Gönderiliyor..." : "Dosya Alınıyor...";
        FileNameText.Text = fileName;
        FileSizeText.Text = FileReceiveDialog.FormatFileSize(fileSize);
        StatusText.Text = "Bekleniyor...";
    }

    public void UpdateProgress(double percent)
    {
        // Posted so that background threads can report progress.
        Dispatcher.UIThread.Post(() =>
        {
            if (_completed) return;
            var clamped = Math.Clamp(percent, 0, 100);
            PercentText.Text = $"{clamped:F0}%";
            ProgressFill.Width = _barMaxWidth * (clamped / 100.0);
            // The status text is left unchanged at exactly 0 or 100.
            if (clamped is > 0 and < 100)
                StatusText.Text = "Transfer ediliyor...";
        });
    }

    public void SetCompleted(bool success, string? error)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _completed = true;
            if (success)
            {
                PercentText.Text = "100%";
                ProgressFill.Width = _barMaxWidth;
                StatusText.Text = "Transfer tamamlandı";
                TitleText.Text = "Transfer Tamamlandı";
                CancelButton.Content = "Kapat";
            }
            else
            {
                // On failure the fill and percent keep their last values.
                StatusText.Text = error ?? "Transfer başarısız";
                TitleText.Text = "Transfer Başarısız";
                CancelButton.Content = "Kapat";
            }
        });
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void Cancel_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_completed)
        {
            Close();
        }
        else
        {
            CancelRequested?.Invoke(_transferId);
            Close();
        }
    }

    private void Close_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The title-bar close button behaves the same as Cancel.
        if (!_completed)
            CancelRequested?.Invoke(_transferId);
        Close();
    }
}
