using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using BelneTor.Core.Protocol;

namespace BelneTor.Client.Services;

/// <summary>
/// Watches the local clipboard and raises its changes (text, and PNG images where the platform
/// clipboard carries them); places what peers send. What it placed itself is not raised again,
/// so a synced value never echoes back.
/// </summary>
public sealed class ClipboardService : IDisposable
{
    private const string PngFormat = "image/png";
    private IClipboard? _clipboard;
    private DispatcherTimer? _timer;
    private string? _lastText;
    private byte[]? _lastPngHash;
    private bool _polling;

    public event Action<string>? ClipboardChanged;
    public event Action<ClipboardImage>? ImageChanged;

    /// <summary>Starts watching; later calls do nothing. What is on the clipboard now is not raised.</summary>
    public void Start(TopLevel owner)
    {
        if (_timer is not null || owner.Clipboard is not { } clipboard) return;
        _clipboard = clipboard;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += async (_, _) => await PollAsync(raise: true);
        _ = PollAsync(raise: false);
        _timer.Start();
    }

    private async Task PollAsync(bool raise)
    {
        if (_polling || _clipboard is not { } clipboard) return;
        _polling = true;
        try
        {
            var text = await clipboard.GetTextAsync();
            if (!string.IsNullOrEmpty(text) && text != _lastText)
            {
                _lastText = text;
                if (raise) ClipboardChanged?.Invoke(text);
            }

            if ((await clipboard.GetFormatsAsync()).Contains(PngFormat)
                && await clipboard.GetDataAsync(PngFormat) is byte[] png)
            {
                var hash = SHA256.HashData(png);
                if (_lastPngHash is null || !hash.AsSpan().SequenceEqual(_lastPngHash))
                {
                    _lastPngHash = hash;
                    if (raise && png.Length <= ClipboardImageMessage.MaxPngBytes
                        && ClipboardImageMessage.TryReadPngSize(png, out var width, out var height)
                        && ClipboardImageMessage.IsAcceptableSize(width, height))
                        ImageChanged?.Invoke(new ClipboardImage(png, width, height));
                }
            }
        }
        catch (Exception)
        {
            // A clipboard held by another program or gone with the display: try again next tick.
        }
        finally
        {
            _polling = false;
        }
    }

    public async Task SetTextAsync(string text)
    {
        _lastText = text;
        if (_clipboard is { } clipboard)
            await clipboard.SetTextAsync(text);
    }

    /// <summary>False when there is no clipboard to place the image on or the image is not valid.</summary>
    public bool SetImage(ClipboardImageMessage message)
    {
        if (_clipboard is not { } clipboard || !message.IsValid()) return false;
        _lastPngHash = SHA256.HashData(message.Png);
        var data = new DataObject();
        data.Set(PngFormat, message.Png);
        _ = clipboard.SetDataObjectAsync(data);
        return true;
    }

    public void Dispose()
    {
        _timer?.Stop();
        _timer = null;
        _clipboard = null;
    }
}
