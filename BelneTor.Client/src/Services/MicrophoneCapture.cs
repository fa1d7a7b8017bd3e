using Concentus.Structs;
using Concentus.Enums;
using NAudio.Wave;
using BelneTor.Core.Protocol;

namespace BelneTor.Client.Services;

/// <summary>
/// Takes the uplink side's microphone: captures PCM16 at 48 kHz mono with WaveIn, frames it into 20 ms, and
/// encodes it with Opus for the media plane. PcmFrame/Level feed the local monitoring and level meter.
/// </summary>
public sealed class MicrophoneCapture : IDisposable
{
    public const int SampleRate = 48000;
    public const int Channels = 1;
    /// <summary>
    /// 48000 * 20 / 1000 = 960 samples per 20 ms frame, and the same 960 goes out as FrameSize.
    /// </summary>
    public const int FrameSamples = SampleRate * 20 / 1000;
    private const int Bitrate = 32_000;

    private readonly OpusEncoder _encoder;
    private readonly short[] _frame = new short[FrameSamples];
    /// <summary>
    /// An encoded frame may take at most 1500 bytes.
    /// </summary>
    private readonly byte[] _packet = new byte[1500];
    private int _filled;
    private WaveInEvent? _device;
    private volatile bool _stopping;

    public event Action<AudioDataMessage>? FrameReady;
    /// <summary>The 20 ms PCM before encoding — for local monitoring.</summary>
    public event Action<short[]>? PcmFrame;
    public event Action<float>? Level;
    public event Action<string>? Faulted;

    public MicrophoneCapture()
    {
        _encoder = new OpusEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_VOIP)
        {
            Bitrate = Bitrate,
            Complexity = 5,
            UseVBR = true,
        };
    }

    /// <summary>(index, name) pairs of the capture devices.</summary>
    public static List<(int Index, string Name)> GetDevices() => RecordingAudioCapture.GetMicrophoneDevices();

    /// <summary>False when the device is missing or busy (another app owns it) — the caller degrades to no mic.</summary>
    public bool Start(int deviceIndex)
    {
        if (deviceIndex < 0 || deviceIndex >= GetDevices().Count)
            return false;
        var device = new WaveInEvent
        {
            DeviceNumber = deviceIndex,
            WaveFormat = new WaveFormat(SampleRate, 16, Channels),
            BufferMilliseconds = 20,
            NumberOfBuffers = 4,
        };
        device.DataAvailable += (_, e) => Encode(e.Buffer.AsSpan(0, e.BytesRecorded));
        device.RecordingStopped += (_, e) =>
        {
            // Only a stop that Dispose did not start counts as a fault.
            if (!_stopping)
                Faulted?.Invoke(e.Exception is null ? "Mikrofon durdu" : $"Mikrofon durdu: {e.Exception.Message}");
        };
        try
        {
            device.StartRecording();
        }
        catch (NAudio.MmException)
        {
            // On failure _device stays null, so a later Dispose does nothing.
            device.Dispose();
            return false;
        }
        _device = device;
        return true;
    }

    /// <summary>Frames pcm16 (little-endian) into 20 ms chunks and hands each encoded packet to FrameReady.</summary>
    public void Encode(ReadOnlySpan<byte> pcm16)
    {
        // A trailing odd byte is dropped, not carried into the next call; samples are
        // little-endian.
        for (var i = 0; i + 1 < pcm16.Length; i += 2)
        {
            _frame[_filled++] = (short)(pcm16[i] | (pcm16[i + 1] << 8));
            if (_filled < FrameSamples)
                continue;
            _filled = 0;
            EmitFrame();
        }
    }

    private void EmitFrame()
    {
        var peak = 0;
        foreach (var sample in _frame)
            peak = Math.Max(peak, Math.Abs((int)sample));
        // Peak is scaled to 0..1; a -32768 sample gives exactly 1.0.
        Level?.Invoke(peak / 32768f);
        // The array handed out is _frame itself, which the next samples overwrite, so handlers
        // that keep it must copy it.
        PcmFrame?.Invoke(_frame);
        var length = _encoder.Encode(_frame, 0, FrameSamples, _packet, 0, _packet.Length);
        if (length <= 0)
            return;
        // The payload is copied out because _packet is reused for every frame.
        FrameReady?.Invoke(new AudioDataMessage
        {
            OpusData = _packet.AsSpan(0, length).ToArray(),
            SampleRate = SampleRate,
            Channels = Channels,
            FrameSize = FrameSamples,
            Timestamp = Environment.TickCount64,
        });
    }

    /// <summary>Idempotent teardown.</summary>
    public void Dispose()
    {
        // Set before StopRecording so the RecordingStopped it raises is not reported through
        // Faulted.
        _stopping = true;
        if (_device is null)
            return;
        try
        {
            _device.StopRecording();
        }
        catch (NAudio.MmException)
        {
        }
        _device.Dispose();
        _device = null;
    }
}
