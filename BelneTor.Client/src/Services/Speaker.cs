using BelneTor.Core.Audio;

namespace BelneTor.Client.Services;

/// <summary>
/// Toplantıdaki bir katılımcının yerel ses ve görüntü durumu: yerel sessize alma, ses düzeyi,
/// herkes için sessize alınma, kamera ve konuşma göstergesi.
/// </summary>
public sealed class Speaker
{
    private volatile bool _muted;
    private volatile bool _mutedForAll;
    private volatile bool _cameraOn;
    private float _volume = 1f;

    public Speaker(string? deviceIdText, string name)
    {
        DeviceIdText = deviceIdText;
        Name = name;
    }

    public string? DeviceIdText { get; }

    public string Name { get; set; }

    /// <summary>Fed by the player of this participant's audio; the UI reads it for the bars.</summary>
    public VoiceMeter Meter { get; } = new();

    /// <summary>Raised when Muted, Volume or MutedForAll really changes.</summary>
    public event Action? AudioChanged;

    /// <summary>Muted on this computer only; never sent to anyone.</summary>
    public bool Muted
    {
        get => _muted;
        set
        {
            if (_muted == value) return;
            _muted = value;
            AudioChanged?.Invoke();
        }
    }

    public float Volume
    {
        get => Volatile.Read(ref _volume);
        set
        {
            var clamped = PcmGain.Clamp(value);
            if (Volatile.Read(ref _volume) == clamped) return;
            Volatile.Write(ref _volume, clamped);
            AudioChanged?.Invoke();
        }
    }

    /// <summary>Muted for everyone by the host or the presenter.</summary>
    public bool MutedForAll
    {
        get => _mutedForAll;
        set
        {
            if (_mutedForAll == value) return;
            _mutedForAll = value;
            AudioChanged?.Invoke();
        }
    }

    /// <summary>Nothing of this participant is heard here.</summary>
    public bool Silenced => _muted || _mutedForAll;

    /// <summary>Read off the UI thread by the meeting grid.</summary>
    public bool CameraOn
    {
        get => _cameraOn;
        set => _cameraOn = value;
    }
}
