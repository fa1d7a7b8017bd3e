namespace BelneTor.Core.Services;

/// <summary>
/// Latency and frame samples are guarded by _lock, while byte totals use Interlocked.
/// </summary>
public sealed class ConnectionStatsService
{
    private readonly object _lock = new();
    private readonly Queue<double> _latencySamples = new();
    private readonly Queue<double> _fpsSamples = new();
    private long _totalBytesSent;
    private long _totalBytesReceived;
    private long _lastBytesSent;
    private long _lastBytesReceived;
    private DateTime _lastBandwidthCheck = DateTime.UtcNow;
    private const int MaxSamples = 30;

    public double LatencyMs { get; private set; }
    public double Fps { get; private set; }
    public double UploadKbps { get; private set; }
    public double DownloadKbps { get; private set; }
    public long TotalBytesSent => _totalBytesSent;
    public long TotalBytesReceived => _totalBytesReceived;

    /// <summary>
    /// Thresholds are inclusive. Before any sample, LatencyMs is 0, which reads as excellent.
    /// </summary>
    public string QualityLevel => LatencyMs switch
    {
        <= 50 => "excellent",
        <= 100 => "good",
        <= 200 => "fair",
        _ => "poor",
    };

    public void RecordLatency(double ms)
    {
        lock (_lock)
        {
            _latencySamples.Enqueue(ms);
            if (_latencySamples.Count > MaxSamples)
            {
                _latencySamples.Dequeue();
            }

            // A moving average over at most the last 30 samples.
            LatencyMs = _latencySamples.Average();
        }
    }

    public void RecordFrame()
    {
        lock (_lock)
        {
            // Millisecond timestamps. Thirty frames spanning 1000 ms are 29 intervals, which gives
            // 29 fps.
            _fpsSamples.Enqueue(Environment.TickCount64);
            if (_fpsSamples.Count > MaxSamples)
            {
                _fpsSamples.Dequeue();
            }

            if (_fpsSamples.Count >= 2)
            {
                var elapsed = _fpsSamples.Last() - _fpsSamples.First();
                if (elapsed > 0)
                {
                    Fps = (_fpsSamples.Count - 1) / (elapsed / 1000.0);
                }
            }
        }
    }

    public void AddBytesSent(long bytes) => Interlocked.Add(ref _totalBytesSent, bytes);
    public void AddBytesReceived(long bytes) => Interlocked.Add(ref _totalBytesReceived, bytes);

    public void UpdateBandwidth()
    {
        var now = DateTime.UtcNow;
        var elapsed = (now - _lastBandwidthCheck).TotalSeconds;
        // Calls less than 0.5 s apart are ignored and keep the previous rates.
        if (elapsed < 0.5)
        {
            return;
        }

        var sentDelta = _totalBytesSent - _lastBytesSent;
        var receivedDelta = _totalBytesReceived - _lastBytesReceived;

        // Kilobits of 1024 bits. For example, 128,000 bytes in one second gives 1000 Kbps.
        UploadKbps = (sentDelta * 8.0 / 1024.0) / elapsed;
        DownloadKbps = (receivedDelta * 8.0 / 1024.0) / elapsed;

        _lastBytesSent = _totalBytesSent;
        _lastBytesReceived = _totalBytesReceived;
        _lastBandwidthCheck = now;
    }

    public void Reset()
    {
        lock (_lock)
        {
            _latencySamples.Clear();
            _fpsSamples.Clear();
        }

        _totalBytesSent = 0;
        _totalBytesReceived = 0;
        _lastBytesSent = 0;
        _lastBytesReceived = 0;
        LatencyMs = 0;
        Fps = 0;
        UploadKbps = 0;
        DownloadKbps = 0;
    }

    public string FormatBandwidth(double kbps)
    {
        // Anything under 1 Kbps shows as 0 Kbps, and 1536 shows as 1.5 Mbps.
        return kbps >= 1024 ? $"{kbps / 1024:F1} Mbps" : kbps >= 1 ? $"{kbps:F0} Kbps" : "0 Kbps";
    }
}
