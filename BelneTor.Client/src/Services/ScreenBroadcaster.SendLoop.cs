namespace BelneTor.Client.Services;

public sealed partial class ScreenBroadcaster
{
    private long _lastSendErrorReport;

    /// <summary>
    /// Per-viewer sender: waits for a change signal, sends what the viewer has not seen yet, at
    /// most <see cref="MaxUpdatesPerSecond"/> times a second. A failed send drops the viewer.
    /// </summary>
    private async Task SendLoopAsync(Viewer viewer)
    {
        var minInterval = 1000 / MaxUpdatesPerSecond;
        try
        {
            while (await viewer.Changes.Reader.WaitToReadAsync(viewer.Token).ConfigureAwait(false))
            {
                viewer.Changes.Reader.TryRead(out _);
                // Unpausing signals every viewer, so nothing is lost by skipping here.
                if (_paused)
                    continue;
                var update = TakeUpdate(viewer);
                if (update is null)
                    continue;
                var started = Environment.TickCount64;
                await SendUpdateAsync(viewer, update, viewer.Token).ConfigureAwait(false);
                var remaining = minInterval - (Environment.TickCount64 - started);
                if (remaining > 0)
                    await Task.Delay((int)remaining, viewer.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (viewer.Token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            viewer.Stop();
            // Only the viewer this loop serves is removed; a newer one under the same id stays.
            if (_viewers.TryRemove(new KeyValuePair<string, Viewer>(viewer.PeerId, viewer)))
                ClientDisconnected?.Invoke(viewer.PeerId);
            var now = Environment.TickCount64;
            if (now - Interlocked.Exchange(ref _lastSendErrorReport, now) > 5000)
                Diagnostic?.Invoke($"Görüntü gönderilemedi ({viewer.PeerId}): {ex.GetType().Name}: {ex.Message}");
        }
    }
}
