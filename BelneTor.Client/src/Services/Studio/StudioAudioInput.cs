namespace BelneTor.Client.Services.Studio;

/// <summary>Tek bir kaynaktan gelen stereo ses akışı. Yazıcı ses cihazının geri çağrısıdır,
/// okuyucu karıştırıcıdır; ikisi de kendi temposunda çalışır. Tampon dolarsa EN ESKİ ses
/// atılır, böylece yazıcı hiçbir zaman bloklanmaz ve gecikme sınırlı kalır.</summary>
public sealed class StudioAudioInput
{
    /// <summary>Çalmaya başlamadan önce çekilecek parçanın üstünde beklenen ek kare
    /// (30 ms @48 kHz); atmadan sonra da tamponda bu kadar kare bırakılır.</summary>
    public const int TargetFrames = 1440;
    /// <summary>Tamponda bundan fazla kare birikirse en eski kısım atılır.</summary>
    public const int MaxLatencyFrames = 12000;
    /// <summary>Pencere boyunca hedefin üzerinde kalan kalıcı fazlalık bunu aşarsa atılır.</summary>
    private const int TrimHysteresisFrames = 1200;
    /// <summary>Kalıcı fazlalığın ölçüldüğü pencere (1 s @48 kHz).</summary>
    private const int TrimWindowFrames = 48_000;
    /// <summary>
    /// 2 s at 48 kHz; the ring stores interleaved stereo, so it holds twice as many floats.
    /// </summary>
    private const int CapacityFrames = 96_000;

    private readonly float[] _ring = new float[CapacityFrames * 2];
    private readonly object _lock = new();
    private int _readFrame, _countFrames;
    private bool _playing;
    // Pencere boyunca her okumadan sonra tamponda kalan en az kare.
    private int _minQueuedAfterRead = int.MaxValue;
    private int _windowFrames;
    private volatile bool _muted;
    private float _peak;
    private float _volume = 1f;

    public StudioAudioInput(string name) => Name = name;
    public string Name { get; }

    public float Volume
    {
        get => Volatile.Read(ref _volume);
        // The range is 0 to 2; NaN or infinity restores 1.
        set => Volatile.Write(ref _volume, float.IsFinite(value) ? Math.Clamp(value, 0f, 2f) : 1f);
    }

    public bool Muted
    {
        get => _muted;
        set => _muted = value;
    }

    public float Peak => Volatile.Read(ref _peak);

    /// <summary>Gecikme üst sınırını aşmak için atılan toplam kare (tanılama).</summary>
    public long TrimmedFrames { get; private set; }

    public int QueuedFrames
    {
        get { lock (_lock) return _countFrames; }
    }

    /// <summary>Ses cihazının geri çağrısından çağrılır ve hiçbir zaman okuyucuyu beklemez:
    /// yer yoksa en eski ses atılır.</summary>
    public void Write(ReadOnlySpan<float> stereo)
    {
        int frames = stereo.Length / 2;
        if (frames == 0) return;
        lock (_lock)
        {
            // Tampondan taşan en ESKİ ses atılır.
            // Asla bloklanmadığı için bir katman öbürünü dondurmaz.
            if (frames > CapacityFrames)
            {
                // Counted in floats: a block longer than the ring keeps only its newest
                // CapacityFrames frames.
                int dropped = stereo.Length - CapacityFrames * 2;
                stereo = stereo.Slice(dropped, stereo.Length - dropped);
                frames = CapacityFrames;
            }
            int overflow = _countFrames + frames - CapacityFrames;
            if (overflow > 0)
            {
                Skip(overflow);           // taze örnekleri sakla, eskiyi at
            }
            // The write position is the end of the queued data. A block crossing the ring's end is
            // split, and the rest goes to index 0.
            int write = (_readFrame + _countFrames) % CapacityFrames;
            int first = Math.Min(frames, CapacityFrames - write);
            stereo.Slice(0, first * 2).CopyTo(_ring.AsSpan(write * 2));
            if (first < frames) stereo.Slice(first * 2, stereo.Length - first * 2).CopyTo(_ring.AsSpan(0));
            _countFrames += frames;
        }
    }

    /// <summary>Akış bitti (yeniden bağlanma, kapatma): yarım kalan sesi atıp yeniden gelinceye
    /// kadar sessiz kal. Önceki oturumun sesi yeni akışın başına karışmamalı.</summary>
    public void Reset()
    {
        lock (_lock) { _readFrame = 0; _countFrames = 0; _playing = false; _minQueuedAfterRead = int.MaxValue; _windowFrames = 0; }
        Volatile.Write(ref _peak, 0f);
    }

    /// <summary>En eski kareleri atar ve <see cref="TrimmedFrames"/> sayacını artırır;
    /// kilit altında çağrılır.</summary>
    private void Skip(int frames)
    {
        frames = Math.Min(frames, _countFrames);
        _readFrame = (_readFrame + frames) % CapacityFrames;
        _countFrames -= frames;
        TrimmedFrames += frames;
    }

    internal void MixInto(Span<float> mix, int frames)
    {
        // Gain is read outside the lock; a change applies from the next block.
        float gain = _muted ? 0f : Volume;
        float peak = 0f;
        lock (_lock)
        {
            if (!_playing)
            {
                // Until frames plus TargetFrames are queued, the source adds nothing and reports a
                // zero peak.
                if (_countFrames < frames + TargetFrames)
                {
                    Volatile.Write(ref _peak, 0f);
                    return;
                }
                _playing = true;
                _minQueuedAfterRead = int.MaxValue;
                _windowFrames = 0;
            }
            // Tamponda biriken, gecikme üst sınırını aşan kısım en ESKİ taraftan atılır:
            // gerçek zamana geri dönülür, taze örnek korunur.
            if (_countFrames > MaxLatencyFrames)
            {
                // Keeps exactly this block plus TargetFrames; e.g. 13000 queued for a 960-frame
                // block drops 10600, leaving 2400.
                Skip(_countFrames - frames - TargetFrames);
            }

            // Eldeki kadar okunur; yetmezse çalma durur ve tampon yeniden dolana kadar susulur.
            int read = Math.Min(frames, _countFrames);
            for (int i = 0; i < read; i++)
            {
                int index = ((_readFrame + i) % CapacityFrames) * 2;
                float l = _ring[index] * gain, r = _ring[index + 1] * gain;
                mix[i * 2] += l; mix[i * 2 + 1] += r;
                peak = Math.Max(peak, Math.Max(Math.Abs(l), Math.Abs(r)));
            }
            _readFrame = (_readFrame + read) % CapacityFrames;
            _countFrames -= read;
            if (read < frames)
            {
                // On underrun the partly filled block is kept, and the source then waits to refill
                // past the start threshold.
                _playing = false;
            }
            else
            {
                // Pencere boyunca tamponda sürekli kalan fazlalık, pencere sonunda hedefe kadar
                // atılır: yazıcı okuyucudan biraz hızlıysa gecikme kalıcı olarak büyümez.
                _minQueuedAfterRead = Math.Min(_minQueuedAfterRead, _countFrames);
                _windowFrames += frames;
                if (_windowFrames >= TrimWindowFrames)
                {
                    // Only a surplus above 2640 frames is trimmed, and only down to TargetFrames;
                    // e.g. a window minimum of 3000 drops 1560.
                    if (_minQueuedAfterRead > TargetFrames + TrimHysteresisFrames) Skip(_minQueuedAfterRead - TargetFrames);
                    _minQueuedAfterRead = int.MaxValue;
                    _windowFrames = 0;
                }
            }
        }
        // Peak is measured after gain and capped at 1 for the meter.
        Volatile.Write(ref _peak, Math.Min(1f, peak));
    }
}
