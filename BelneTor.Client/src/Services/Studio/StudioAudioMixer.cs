namespace BelneTor.Client.Services.Studio;

/// <summary>48 kHz stereo girişleri toplar ve [-1, 1] aralığına sert sınırlar. Giriş listesi
/// kopyalanarak değiştirilir; karıştırma liste için kilit almaz.</summary>
public sealed class StudioAudioMixer
{
    public const int SampleRate = 48_000, Channels = 2;
    private volatile StudioAudioInput[] _inputs = Array.Empty<StudioAudioInput>();
    private readonly object _lock = new();

    public IReadOnlyList<StudioAudioInput> Inputs => _inputs;

    public StudioAudioInput AddInput(string name)
    {
        var input = new StudioAudioInput(name);
        // Each change publishes a new array, so readers never see a list being modified.
        lock (_lock) _inputs = new[] { _inputs, new[] { input } }.SelectMany(x => x).ToArray();
        return input;
    }

    public void RemoveInput(StudioAudioInput input)
    {
        lock (_lock) _inputs = _inputs.Where(i => i != input).ToArray();
    }

    public void Mix(Span<float> destination, int frames)
    {
        // destination must hold at least frames × 2 floats. It is cleared because each input adds
        // into it.
        var output = destination[..(frames * Channels)];
        output.Clear();
        // Her giriş kendi kazancıyla karışıma eklenir.
        foreach (var input in _inputs) input.MixInto(output, frames);
        // Sert sınırlama.
        for (int i = 0; i < output.Length; i++) output[i] = Math.Clamp(output[i], -1f, 1f);
    }
}
