namespace BelneTor.Core.Audio;

/// <summary>What one direction of a call is doing: whether anyone is talking and how strongly.</summary>
/// <param name="Speaking">True while voice is detected.</param>
/// <param name="Level">0..1, already past the noise floor, so 0 is silence rather than a hiss.</param>
/// <param name="LastVoiceAt">Time voice was last detected, so a caller can age the panel
/// without being told about every frame.</param>
public readonly record struct VoiceReading(bool Speaking, float Level, long LastVoiceAt);

/// <summary>
/// Push and Read may run on different threads, so all state is behind _lock. Levels only rise in
/// Push and only fall with time, in Decay.
/// </summary>
public sealed class VoiceMeter
{
    /// <summary>More than an office whisper, less than a cough. RMS, because a peak would fire on one
    /// keyboard knock and sit quiet through a sentence.</summary>
    public const float VoiceThresholdDb = -42f;

    /// <summary>How long the panel stays lit after the last speech frame. Longer than a pause between words, so
    /// it reads as "talking" rather than flickering with every breath.</summary>
    public const int HangoverMs = 350;

    /// <summary>Twelve logarithmically spaced bands over the speech range. The panel draws a bar each.</summary>
    public const int BandCount = 12;

    /// <summary>
    /// Two consecutive loud pushes are needed before Speaking turns on, so a single click does not
    /// light the panel.
    /// </summary>
    private const int FramesToOpen = 2;

    private const float LowHz = 120f, HighHz = 7000f;

    /// <summary>Fall is much slower than rise: a level that drops to zero the frame the voice stops reads as a
    /// flicker.</summary>
    private const float FallPerSecond = 3.5f;

    private const int FftSize = 1024;

    private readonly object _lock = new();
    private readonly float[] _re = new float[FftSize];
    private readonly float[] _im = new float[FftSize];
    private readonly float[] _bands = new float[BandCount];

    private float _level;
    private long _updatedAt;
    private int _voicedRun;
    private bool _speaking;
    /// <summary>
    /// Far in the past, but halved so nowMs - _lastVoiceAt in Read cannot overflow long.
    /// </summary>
    private long _lastVoiceAt = long.MinValue / 2;

    static readonly float[] Window = BuildWindow();

    public void Push(ReadOnlySpan<short> pcm, int channels, int sampleRate, long nowMs)
    {
        if (channels < 1 || channels > 2 || sampleRate <= 0) return;
        var frames = pcm.Length / channels;
        if (frames == 0) return;

        lock (_lock)
        {
            // Windowed FFT of the most recent FftSize frames. RMS across that window is what the threshold
            // applies to; each band takes the peak magnitude over its log-spaced frequency slice.
            var take = Math.Min(frames, FftSize);
            // Only the newest FftSize frames count. A shorter push is zero-padded, and RMS divides
            // by take, so the padding does not dilute the level.
            var skip = frames - take;
            var sum = 0.0;
            for (var i = 0; i < FftSize; i++)
            {
                var sample = 0f;
                if (i < take)
                {
                    var at = (skip + i) * channels;
                    // Stereo is averaged: (L+R)/65536 is the mean over 32768, keeping both cases
                    // within -1..1.
                    sample = channels == 2 ? (pcm[at] + pcm[at + 1]) / 65536f : pcm[at] / 32768f;
                    sum += sample * sample;
                }
                _re[i] = sample * Window[i];
                _im[i] = 0f;
            }
            var rms = ToDb((float)Math.Sqrt(sum / take));
            Fft(_re, _im);
            // Decay runs before the level is raised, so the fresh reading is not cut by the time
            // since the previous call.
            Decay(nowMs);
            // Maps -55 dB to 0 and -10 dB to 1; the -42 dB threshold sits at about 0.29.
            _level = Math.Max(_level, Math.Clamp((rms + 55f) / 45f, 0f, 1f));
            var hzPerBin = sampleRate / (float)FftSize;
            // Bands stop at Nyquist for low sample rates: at 8 kHz they span 120 to 4000 Hz.
            var highUsed = Math.Min(HighHz, sampleRate / 2f);
            for (var band = 0; band < BandCount; band++)
            {
                var lo = LowHz * MathF.Pow(highUsed / LowHz, band / (float)BandCount);
                var hi = LowHz * MathF.Pow(highUsed / LowHz, (band + 1) / (float)BandCount);
                // Bin 0 (DC) is skipped, and end is at least start+1 so narrow low bands still
                // read a bin. At 48 kHz a bin is about 47 Hz, so band 0 (120 to about 168 Hz)
                // reads bins 2 and 3.
                var start = Math.Max(1, (int)(lo / hzPerBin));
                var end = Math.Max(start + 1, (int)Math.Ceiling(hi / hzPerBin));
                var peak = 0f;
                for (var bin = start; bin < end && bin < FftSize / 2; bin++)
                    peak = Math.Max(peak, _re[bin] * _re[bin] + _im[bin] * _im[bin]);
                // A Hann-windowed full-scale sine peaks at FftSize/4 in its bin, so this gives 0
                // dB at full scale.
                var dbBand = ToDb(MathF.Sqrt(peak) / (FftSize / 4f));
                // Maps -70 dB to 0 and -15 dB to 1.
                _bands[band] = Math.Max(_bands[band], Math.Clamp((dbBand + 70f) / 55f, 0f, 1f));
            }
            if (rms > VoiceThresholdDb)
            {
                if (++_voicedRun >= FramesToOpen) _speaking = true;
                // Once open, every loud push, including the one that opened it, pushes the
                // hangover forward.
                if (_speaking) _lastVoiceAt = nowMs;
            }
            else _voicedRun = 0;
        }
    }

    public VoiceReading Read(long nowMs, Span<float> bands)
    {
        lock (_lock)
        {
            Decay(nowMs);
            // Only Read closes speech, after HangoverMs with no voice; Push never closes it.
            if (_speaking && nowMs - _lastVoiceAt > HangoverMs)
            {
                _speaking = false;
                _voicedRun = 0;
            }
            var n = Math.Min(BandCount, bands.Length);
            // Copies as many bands as fit; caller slots past BandCount are left untouched.
            _bands.AsSpan(0, n).CopyTo(bands);
            return new VoiceReading(_speaking, _level, _lastVoiceAt);
        }
    }

    void Decay(long nowMs)
    {
        // The first call only records the time. A clock that steps back re-bases the time and
        // gives a drop of zero or less, which is ignored.
        if (_updatedAt == 0) { _updatedAt = nowMs; return; }
        // At 3.5 per second a full bar empties in about 0.29 s; 100 ms removes 0.35.
        var drop = (nowMs - _updatedAt) / 1000f * FallPerSecond;
        _updatedAt = nowMs;
        if (drop <= 0) return;
        _level = Math.Max(0, _level - drop);
        for (var i = 0; i < BandCount; i++) _bands[i] = Math.Max(0, _bands[i] - drop);
    }

    static float ToDb(float amplitude) =>
        amplitude <= 1e-6f ? -120f : 20f * MathF.Log10(amplitude);

    /// <summary>Hann window, computed once.</summary>
    static float[] BuildWindow()
    {
        var window = new float[FftSize];
        for (var i = 0; i < FftSize; i++) window[i] = 0.5f - 0.5f * MathF.Cos(2 * MathF.PI * i / (FftSize - 1));
        return window;
    }

    /// <summary>In-place iterative radix-2 FFT.</summary>
    static void Fft(float[] re, float[] im)
    {
        // n must be a power of two; Push always passes FftSize-length arrays.
        var n = re.Length;
        // Bit-reversal reordering, so the butterflies below can work in place.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var angle = -2f * MathF.PI / len;
            var c = MathF.Cos(angle); var s = MathF.Sin(angle);
            for (var start = 0; start < n; start += len)
            {
                var wRe = 1f; var wIm = 0f;
                for (var i = 0; i < len / 2; i++)
                {
                    int u = start + i, v = u + len / 2;
                    var rv = re[v] * wRe - im[v] * wIm;
                    var iv = re[v] * wIm + im[v] * wRe;
                    re[v] = re[u] - rv; im[v] = im[u] - iv;
                    re[u] += rv; im[u] += iv;
                    // Advances the twiddle by rotation instead of calling sin and cos for every
                    // butterfly.
                    var nr = wRe * c - wIm * s; wIm = wRe * s + wIm * c; wRe = nr;
                }
            }
        }
    }
}
