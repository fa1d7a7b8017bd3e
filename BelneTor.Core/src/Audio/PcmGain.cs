namespace BelneTor.Core.Audio;

/// <summary>
/// Loudness trim for a stream of PCM samples. Amplification above unity clips, which is inherent to
/// boosting an already-quiet source rather than a defect of this path.
/// </summary>
public static class PcmGain
{
    /// <summary>
    /// Upper bound for Clamp: at most double the amplitude; 0 is silence.
    /// </summary>
    public const float Max = 2f;

    /// <summary>Pin a caller-supplied setting into range without producing NaN or +/-inf, which would
    /// otherwise propagate into every sample and mute the stream outright.</summary>
    public static float Clamp(float gain) =>
        float.IsFinite(gain) ? Math.Clamp(gain, 0f, Max) : 1f;

    /// <summary>
    /// Scale in place. Safe to call unconditionally: at unity it returns immediately, and the saturating
    /// cast avoids the wrap-around a bare (short) cast performs.
    /// </summary>
    public static void Apply(Span<short> pcm, float gain)
    {
        gain = Clamp(gain);
        // Exact compare is sound here: Clamp returns either 1f itself or the 1f it substitutes for
        // non-finite input.
        if (gain == 1f) return;

        for (var i = 0; i < pcm.Length; i++)
            pcm[i] = (short)Math.Clamp(pcm[i] * gain, short.MinValue, short.MaxValue);
    }
}
