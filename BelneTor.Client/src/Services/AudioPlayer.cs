/*
 * Plays a stream of Opus packets. Each frame is checked against the format fixed by Start, decoded
 * to 16-bit PCM, scaled by Volume and queued into a buffer that a WaveOutEvent drains. Decoded
 * samples also feed TakePeak and the optional Meter. Silenced still meters but plays nothing,
 * while muting skips frames entirely and empties the queue. DescribeOutput separately reports the
 * default output device and this process's mixer session.
 */
using Concentus.Structs;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using BelneTor.Core.Audio;

namespace BelneTor.Client.Services;

public sealed class AudioPlayer : IDisposable
{
    private OpusDecoder? _decoder;
    private WaveOutEvent? _waveOut;
    private BufferedWaveProvider? _buffer;
    private bool _disposed;
    private bool _muted;

    private const int MaxBufferMs = 500;
    private const int MaxOpusPacketBytes = 1500;

    private int _sampleRate;
    private int _channels;

    private volatile bool _silenced;

    public VoiceMeter Meter { get; set; }
    public bool Silenced { get => _silenced; set => _silenced = value; }
    public float Volume { get => Volatile.Read(ref _volume); set => Volatile.Write(ref _volume, PcmGain.Clamp(value)); }
    private float _volume = 1.0f;

    public bool IsPlaying => _waveOut?.PlaybackState == PlaybackState.Playing;
    public bool IsMuted => _muted;

    /// <summary>
    /// Because "is" binds tighter than &amp;&amp;, this requires both an accepted Opus rate and one
    /// or two channels.
    /// </summary>
    public static bool IsSupportedFormat(int sampleRate, int channels)
        => sampleRate is 8000 or 12000 or 16000 or 24000 or 48000 && channels is 1 or 2;

    public bool Start(int sampleRate, int channels)
    {
        if (!IsSupportedFormat(sampleRate, channels))
        {
            return false;
        }
        try
        {
            // PlayFrame checks incoming frames against the rate and channel count stored here.
            _sampleRate = sampleRate;
            _channels = channels;
            _decoder = new OpusDecoder(sampleRate, channels);
            var format = new WaveFormat(sampleRate, 16, channels);
            _buffer = new BufferedWaveProvider(format)
            {
                BufferDuration = TimeSpan.FromMilliseconds(1000),
                DiscardOnBufferOverflow = true,
            };
            _waveOut = new WaveOutEvent { DesiredLatency = 100, NumberOfBuffers = 3 };
            _waveOut.Init(_buffer);
            _waveOut.Play();
            return true;
        }
        catch
        {
            // Stop clears whatever was built before the failure, which leaves the player
            // unstarted.
            Stop();
            return false;
        }
    }

    public void PlayFrame(byte[] opusData, int frameSize, int channels)
    {
        if (_decoder is null || _buffer is null || _muted)
        {
            return;
        }
        // frameSize is samples per channel and may cover at most 120 ms, so at 48000 Hz the limit
        // is 48000 * 120 / 1000 = 5760. Packets must hold 1 to 1500 bytes.
        if (channels != _channels || frameSize <= 0 || frameSize > _sampleRate * 120 / 1000 || opusData.Length > MaxOpusPacketBytes || opusData.Length == 0)
        {
            return;
        }
        try
        {
            // The buffer is interleaved; decoded counts samples per channel, so only the first
            // decoded * channels values are valid.
            var pcm = new short[frameSize * channels];
            var decoded = _decoder.Decode(opusData, 0, opusData.Length, pcm, 0, frameSize, false);
            if (decoded <= 0)
            {
                FramesDropped++;
                return;
            }
            for (var i = 0; i < decoded * channels; i++)
            {
                // The int cast keeps Math.Abs from overflowing on -32768. The peak is taken before
                // volume is applied, so it reflects the incoming level.
                _peak = Math.Max(_peak, Math.Abs((int)pcm[i]));
            }
            Meter?.Push(pcm.AsSpan(0, decoded * channels), channels, _sampleRate, Environment.TickCount64);
            if (_silenced)
            {
                return;
            }
            PcmGain.Apply(pcm.AsSpan(0, decoded * channels), Volume);
            var bytes = new byte[decoded * channels * sizeof(short)];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            // The 1000 ms buffer is only filled to 500 ms here, and frames beyond that are
            // dropped, which bounds the delay. For example, a 20 ms stereo frame at 48000 Hz is
            // 960 * 2 * 2 = 3840 bytes.
            if (_buffer.BufferedDuration.TotalMilliseconds < MaxBufferMs)
            {
                _buffer.AddSamples(bytes, 0, bytes.Length);
                FramesPlayed++;
            }
            else
            {
                FramesDropped++;
            }
        }
        catch
        {
            // A packet the decoder cannot read is a lost frame too.
            FramesDropped++;
        }
    }

    public int FramesPlayed { get; private set; }
    public int FramesDropped { get; private set; }
    public int BufferedMilliseconds => (int)(_buffer?.BufferedDuration.TotalMilliseconds ?? 0);

    public static string DescribeOutput()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var volume = device.AudioEndpointVolume;
            var description = $"çıkış \"{device.FriendlyName}\" %{volume.MasterVolumeLevelScalar * 100f:0}{(volume.Mute ? " (SESSİZE ALINMIŞ)" : "")}";
            var manager = device.AudioSessionManager;
            manager.RefreshSessions();
            var sessions = manager.Sessions;
            for (var i = 0; i < sessions.Count; i++)
            {
                var session = sessions[i];
                // This matches the mixer session owned by this process, so its per-application
                // volume and mute state can be reported.
                if ((int)session.GetProcessID == Environment.ProcessId)
                {
                    var app = session.SimpleAudioVolume;
                    return description + $", ses karıştırıcıda BelneTor %{app.Volume * 100f:0}{(app.Mute ? " (SESSİZE ALINMIŞ)" : "")}";
                }
            }
            return description + ", ses karıştırıcıda BelneTor oturumu yok";
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException or InvalidOperationException)
        {
            return "çıkış bilgisi alınamadı (" + ex.Message + ")";
        }
    }

    private int _peak;

    public float TakePeak()
    {
        // The peak is scaled to 0..1, so 16384 becomes 0.5. It is then reset, so each call returns
        // the peak since the previous call.
        var peak = _peak / 32768f;
        _peak = 0;
        return peak;
    }

    public void SetMuted(bool muted)
    {
        _muted = muted;
        if (muted)
        {
            // Clearing the queue makes muting take effect at once instead of after the buffered
            // audio plays out.
            _buffer?.ClearBuffer();
        }
    }

    public void Stop()
    {
        if (_waveOut is not null)
        {
            try { _waveOut.Stop(); } catch { }
            _waveOut.Dispose();
            _waveOut = null;
        }
        // With the decoder and buffer null, PlayFrame returns early until Start runs again.
        _buffer = null;
        _decoder = null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        Stop();
    }
}
