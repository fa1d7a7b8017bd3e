namespace BelneTor.Client.Services;

/// <summary>
/// İzleyicide kare teşhisi: ilk karenin ve her boyut değişiminin boyutu, tümüyle siyah görüntü
/// uyarısı, alınan ve gösterilen kare sayıları. Yalnızca günlüğe yazar.
/// </summary>
public sealed class ViewerFrameStats
{
    /// <summary>A frame this dark is taken for a blank capture (locked screen, protected content).</summary>
    private const double BlackWarnPercent = 98;

    private readonly Action<string> _log;
    private int _generation = -1;
    private bool _blackWarned;
    private long _received;
    private long _presented;

    public ViewerFrameStats(Action<string> log) => _log = log;

    public long Received => Interlocked.Read(ref _received);
    public long Presented => Interlocked.Read(ref _presented);

    /// <summary>Called on the receive thread for each complete frame.</summary>
    public void Record(RemoteFramebuffer fb)
    {
        var count = Interlocked.Increment(ref _received);
        var (width, height, generation) = fb.Shape;
        if (generation != _generation)
        {
            _generation = generation;
            _log(count == 1
                ? $"[Görüntü] İlk kare alındı: {width}x{height}"
                : $"[Görüntü] Ekran boyutu değişti: {width}x{height}");
        }
        // Warned once per viewer session: a screen that stays black would otherwise log every frame.
        if (!_blackWarned && fb.BlackPercent() >= BlackWarnPercent)
        {
            _blackWarned = true;
            _log("[Görüntü] Gelen görüntü neredeyse tamamen siyah; karşı tarafın ekranı kilitli ya da korumalı olabilir");
        }
    }

    /// <summary>Called on the UI thread after a frame was drawn.</summary>
    public void MarkUiPresent() => Interlocked.Increment(ref _presented);
}
