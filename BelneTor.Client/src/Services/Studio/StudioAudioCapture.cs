/*
 * Captures the default playback device through WASAPI loopback and a WaveIn microphone, converts
 * each device's buffers to 48 kHz interleaved stereo float, and writes them into the two
 * StudioAudioInput buffers passed to Start. Start first calls Stop, then opens each requested
 * source on its own, so a failure on one source becomes a warning string and the other can still
 * run. The device callbacks run on capture threads and copy the input and converter fields into
 * locals before using them. Stop unhooks the handlers, disposes the devices, clears the converters
 * and resets both inputs.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.Dmo;
using NAudio.Dsp;
using NAudio.Wave;

namespace BelneTor.Client.Services.Studio;

/// <summary>Sistem sesini ve mikrofonu yakalar. Her kaynak, ses cihazının kendi hızında
/// kendi <see cref="StudioAudioInput"/> tamponuna akar.</summary>
public sealed class StudioAudioCapture : IDisposable
{
    private WasapiCapture? _loopback;
    private WaveInEvent? _microphone;
    /// <summary>
    /// Each converter is created together with its device and set to null on failure or Stop; a
    /// callback writes nothing while its converter or input is null.
    /// </summary>
    private Converter? _loopbackConverter;
    private Converter? _micConverter;
    private StudioAudioInput? _systemInput, _micInput;
    private bool _disposed;

    public bool SystemActive => _loopback != null;
    public bool MicrophoneActive => _microphone != null;

    /// <param name="micDeviceIndex">WaveIn cihaz dizini.</param>
    public IReadOnlyList<string> Start(StudioAudioInput systemInput, StudioAudioInput micInput,
        bool systemAudio, bool microphone, int micDeviceIndex)
    {
        // Stopping first releases devices from an earlier Start and resets the earlier inputs
        // before the new inputs replace them.
        Stop();
        var warnings = new List<string>();
        _systemInput = systemInput;
        _micInput = micInput;

        if (systemAudio)
        {
            LowLatencyLoopback? capture = null;
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                // The Converter constructor can throw NotSupportedException for an unsupported mix
                // format; the catch below turns that into a warning.
                capture = new LowLatencyLoopback(enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia));
                _loopbackConverter = new Converter(capture.WaveFormat);
                capture.DataAvailable += OnLoopbackData;
                capture.StartRecording();
                _loopback = capture;                // sadece çalışırsa sahipliği alınır
            }
            catch (Exception ex) when (ex is ArgumentException or COMException or InvalidOperationException or NotSupportedException)
            {
                // Sistem sesi isteğe bağlı: hata yalnızca uyarı olur.
                warnings.Add($"Sistem sesi açılamadı: {ex.Message}");
                _loopbackConverter = null;
                // The local capture was never stored in _loopback, so Stop would not release it;
                // it is disposed here instead.
                capture?.Dispose();
            }
        }

        if (microphone)
        {
            try
            {
                // Valid indices are 0 to DeviceCount - 1, so -1 or a vanished device becomes an
                // ArgumentException and therefore a warning.
                if (micDeviceIndex < 0 || micDeviceIndex >= WaveInEvent.DeviceCount)
                    throw new ArgumentException("Mikrofon bulunamadı");
                var format = new WaveFormat(StudioAudioMixer.SampleRate, 16, 1);
                // The device is asked for 48 kHz 16-bit mono, so the converter only copies mono to
                // both sides and needs no resampler; 20 ms buffers hold 960 frames each.
                var capture = new WaveInEvent { DeviceNumber = micDeviceIndex, WaveFormat = format, BufferMilliseconds = 20, NumberOfBuffers = 4 };
                _micConverter = new Converter(format);
                capture.DataAvailable += OnMicData;
                capture.StartRecording();
                _microphone = capture;
            }
            catch (Exception ex) when (ex is NAudio.MmException or ArgumentException or InvalidOperationException
                                           or DllNotFoundException or PlatformNotSupportedException)
            {
                warnings.Add($"Mikrofon açılamadı: {ex.Message}");
                _micConverter = null;
            }
        }
        return warnings;
    }

    private void OnLoopbackData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;
        // Copying the fields into locals means a concurrent Stop that nulls them between the check
        // and the use cannot cause a null dereference.
        var input = _systemInput; var converter = _loopbackConverter;
        if (input != null && converter != null) input.Write(converter.Convert(e.Buffer, e.BytesRecorded));
    }

    private void OnMicData(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;
        var input = _micInput; var converter = _micConverter;
        if (input != null && converter != null) input.Write(converter.Convert(e.Buffer, e.BytesRecorded));
    }

    public void Stop()
    {
        if (_loopback != null)
        {
            _loopback.DataAvailable -= OnLoopbackData;
            // A failing StopRecording is ignored so that disposal and clearing the field still
            // happen.
            try { _loopback.StopRecording(); } catch (InvalidOperationException) { }
            _loopback.Dispose();
            _loopback = null;
        }
        if (_microphone != null)
        {
            _microphone.DataAvailable -= OnMicData;
            try { _microphone.StopRecording(); } catch (NAudio.MmException) { }
            _microphone.Dispose();
            _microphone = null;
        }
        _loopbackConverter = null;
        _micConverter = null;
        // Resetting drops any buffered audio and keeps each input silent until it has refilled.
        _systemInput?.Reset();
        _micInput?.Reset();
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }

    /// <summary>20 ms tamponlu WASAPI loopback yakalaması; ses akışı yalnızca loopback
    /// bayrağıyla açılır.</summary>
    private sealed class LowLatencyLoopback : WasapiCapture
    {
        /// <summary>
        /// Polling mode (no event sync) with a 20 ms buffer.
        /// </summary>
        public LowLatencyLoopback(MMDevice device) : base(device, false, 20) { }
        protected override AudioClientStreamFlags GetAudioClientStreamFlags() =>
            AudioClientStreamFlags.Loopback;
    }

    /// <summary>Yakalama biçimini 48 kHz float stereoya çevirir: farklı örnek biçimli,
    /// kanal sayılı ve örnek hızlı cihazlar da aynı biçimde kaydedilir.</summary>
    internal sealed class Converter
    {
        private readonly WaveFormat _format;
        private readonly WdlResampler? _resampler;
        private float[] _stereo = Array.Empty<float>();
        private float[] _output = Array.Empty<float>();

        public Converter(WaveFormat format)
        {
            // The accepted formats are 32-bit float and 16, 24 or 32-bit PCM, either plain or
            // extensible; Convert treats an extensible 32-bit format as float only when its
            // SubFormat is IEEE float.
            bool supported = format.Encoding switch
            {
                WaveFormatEncoding.IeeeFloat => format.BitsPerSample == 32,
                WaveFormatEncoding.Pcm => format.BitsPerSample is 16 or 24 or 32,
                WaveFormatEncoding.Extensible => format.BitsPerSample is 16 or 24 or 32,
                _ => false
            };
            // An unsupported format, zero channels or a rate below 8000 Hz throws, and Start
            // reports that as a warning.
            if (!supported || format.Channels < 1 || format.SampleRate < 8000)
                throw new NotSupportedException($"Desteklenmeyen ses biçimi: {format}");
            _format = format;
            // A resampler is built only when the device rate differs from 48 kHz; otherwise
            // Convert returns the stereo buffer directly.
            if (format.SampleRate != StudioAudioMixer.SampleRate)
            {
                _resampler = new WdlResampler();
                _resampler.SetMode(true, 2, false, 64, 32);
                _resampler.SetFilterParms(0.693f, 0.707f);
                _resampler.SetFeedMode(true);
                _resampler.SetRates(format.SampleRate, StudioAudioMixer.SampleRate);
            }
        }

        public ReadOnlySpan<float> Convert(byte[] buffer, int bytes)
        {
            int channels = _format.Channels, bytesPerSample = _format.BitsPerSample / 8;
            // Bytes left over after the last whole frame are ignored; for example, 3528 bytes of
            // 32-bit stereo give 3528 / 8 = 441 frames.
            int inputFrames = bytes / (bytesPerSample * channels);
            if (inputFrames <= 0) return ReadOnlySpan<float>.Empty;
            // The buffer only ever grows and is reused, so the returned span points into it and is
            // overwritten by the next call; Write copies it straight away.
            if (_stereo.Length < inputFrames * 2) _stereo = new float[inputFrames * 2];
            bool isFloat = _format.Encoding == WaveFormatEncoding.IeeeFloat ||
                (_format.Encoding == WaveFormatEncoding.Extensible && _format.BitsPerSample == 32 &&
                 (_format as WaveFormatExtensible)?.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);

            for (int i = 0; i < inputFrames; i++)
            {
                int baseOffset = i * channels * bytesPerSample;
                float Sample(int ch) => Read(buffer, baseOffset + ch * bytesPerSample, bytesPerSample, isFloat);
                float left, right;
                // Mono is copied to both sides, and 2 to 5 channels use only channels 0 and 1.
                if (channels == 1) left = right = Sample(0);
                else if (channels >= 6)
                {
                    const float pan = 0.707f;
                    // Channel 2 goes to both sides and channel 3 is skipped. Channel 4 goes left
                    // and channel 5 goes right, each scaled by 0.707, and channels 6 and 7 are
                    // added the same way. The sums can exceed 1, and the mixer clamps them later.
                    float center = Sample(2) * pan;
                    left = Sample(0) + center + Sample(4) * pan;
                    right = Sample(1) + center + Sample(5) * pan;
                    if (channels >= 8) { left += Sample(6) * pan; right += Sample(7) * pan; }
                }
                else { left = Sample(0); right = Sample(1); }
                _stereo[i * 2] = left; _stereo[i * 2 + 1] = right;
            }
            if (_resampler == null) return _stereo.AsSpan(0, inputFrames * 2);
            _resampler.ResamplePrepare(inputFrames, 2, out var input, out int inputOffset);
            Array.Copy(_stereo, 0, input, inputOffset, inputFrames * 2);
            // This is an output capacity estimate: 441 frames at 44.1 kHz give 441 * 48000 / 44100
            // = 480, plus 64 headroom = 544. The long cast prevents overflow in the
            // multiplication.
            int outputFrames = (int)(((long)inputFrames * StudioAudioMixer.SampleRate) / _format.SampleRate) + 64;
            if (_output.Length < outputFrames * 2) _output = new float[outputFrames * 2];
            int produced = _resampler.ResampleOut(_output, 0, inputFrames, outputFrames, 2);
            // Only the frames the resampler actually produced are returned, which may be fewer
            // than the estimate.
            return _output.AsSpan(0, produced * 2);
        }

        /// <summary>
        /// The three little-endian 24-bit bytes are shifted into the top of an int, which keeps the
        /// sign, and then divided by 2^31; bytes 00 00 80 give -1.0.
        /// </summary>
        private static float Read(byte[] b, int offset, int bytesPerSample, bool isFloat) => bytesPerSample switch
        {
            4 when isFloat => BitConverter.ToSingle(b, offset),
            4 => BitConverter.ToInt32(b, offset) / 2_147_483_648f,
            3 => (((b[offset] << 8) | (b[offset + 1] << 16) | (b[offset + 2] << 24)) / 2_147_483_648f),
            _ => BitConverter.ToInt16(b, offset) / 32768f
        };
    }
}
