/*
 * Captures the machine's audio output, converts it to 48 kHz stereo 16-bit PCM, cuts it into 20 ms
 * frames and encodes each frame to Opus, raising AudioCaptured once per frame. Start first tries
 * ExcludeSelfLoopbackCapture, a process-loopback client that leaves out this process's own audio,
 * and falls back to NAudio's WasapiLoopbackCapture when that fails. Both sources feed
 * OnDataAvailable on their own capture thread. That method passes each buffer through
 * ConvertToTargetFormat and collects the bytes in _resampleBuffer until a full frame is ready for
 * EncodeAndEmit. Stop and Dispose detach and release whichever source is active.
 */
using System.Runtime.InteropServices;
using Concentus.Enums;
using Concentus.Structs;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using NAudio.Wave;
using BelneTor.Core.Abstractions;

namespace BelneTor.Capture;

/// <summary>
/// Windows audio capture via WASAPI loopback with Opus encoding.
/// Captures the system audio (what the user hears) and encodes it to Opus frames.
/// </summary>
public sealed class AudioCapture : IAudioCapture
{
    /// <summary>
    /// At most one of these two is non-null after Start: the fallback is created only when
    /// self-excluding capture fails to start.
    /// </summary>
    private WasapiLoopbackCapture? _capture;
    private ExcludeSelfLoopbackCapture? _selfExcluding;
    private OpusEncoder? _encoder;
    /// <summary>
    /// Format of whichever source is active; ConvertToTargetFormat reads it and returns nothing
    /// while it is null.
    /// </summary>
    private WaveFormat? _captureFormat;
    private WaveFormat? _targetFormat;
    /// <summary>
    /// Holds the partial frame between callbacks. Only the first _frameSizeBytes are filled before
    /// each encode, and _resampleBufferOffset counts the bytes filled so far.
    /// </summary>
    private byte[]? _resampleBuffer;
    private int _resampleBufferOffset;

    private const int TargetSampleRate = 48000;
    private const int TargetChannels = 2;
    private const int FrameDurationMs = 20;   // 20ms Opus frames (low latency)
    private const int OpusBitrate = 64000;    // 64 kbps stereo

    /// <summary>
    /// Samples per channel in one frame (960), which is the frame size passed to the Opus encoder.
    /// </summary>
    private int _frameSizeSamples;
    private int _frameSizeBytes;
    private bool _disposed;

    public int SampleRate => TargetSampleRate;
    public int Channels => TargetChannels;
    /// <summary>
    /// The self-excluding path counts as capturing as soon as it exists, because it is assigned
    /// only after its client has started.
    /// </summary>
    public bool IsCapturing => _selfExcluding != null || _capture?.CaptureState == CaptureState.Capturing;

    /// <summary>True when the audio runs through a process-loopback client that
    /// excludes this process (requires Windows 10 19041+).</summary>
    public bool ExcludesOwnAudio => _selfExcluding != null;

    public event Action<CapturedAudio>? AudioCaptured;

    /// <summary>
    /// Returns false if any step throws. In that case Stop has already released whatever source had
    /// been created.
    /// </summary>
    public bool Start()
    {
        try
        {
            // On success the source is already running and raising events before the encoder
            // exists; those early buffers are dropped by the null check in OnDataAvailable.
            if (!TryStartSelfExcluding())
            {
                _capture = new WasapiLoopbackCapture();
                _captureFormat = _capture.WaveFormat;
            }

            // Target format: 48kHz stereo 16-bit
            _targetFormat = new WaveFormat(TargetSampleRate, 16, TargetChannels);

            // Frame size: 20ms at 48kHz = 960 samples per channel
            _frameSizeSamples = TargetSampleRate * FrameDurationMs / 1000;
            // 960 samples × 2 channels × 2 bytes = 3840 bytes per frame; the buffer below is 15360
            // bytes.
            _frameSizeBytes = _frameSizeSamples * TargetChannels * 2; // 16-bit = 2 bytes per sample

            _resampleBuffer = new byte[_frameSizeBytes * 4]; // Larger buffer for resampling
            _resampleBufferOffset = 0;

            // Create Opus encoder
            _encoder = new OpusEncoder(TargetSampleRate, TargetChannels, OpusApplication.OPUS_APPLICATION_AUDIO)
            {
                Bitrate = OpusBitrate,
                Complexity = 5, // Moderate complexity for speed
                UseVBR = true
            };

            // The self-excluding source subscribed and started inside TryStartSelfExcluding, so
            // only the fallback is wired here.
            if (_capture != null)
            {
                _capture.DataAvailable += OnDataAvailable;
                _capture.StartRecording();
            }
            return true;
        }
        catch
        {
            Stop();
            return false;
        }
    }

    /// <summary>
    /// Tries to start process-excluding loopback capture: what this machine plays
    /// through its speakers, except audio from our own process. Returns false when
    /// the API, the loopback device, or the capture client is unavailable,
    /// so the caller falls back to plain system loopback.
    /// </summary>
    private bool TryStartSelfExcluding()
    {
        // Only Windows 10 build 19041 or later is accepted; on older systems the plain loopback
        // fallback is used.
        if (!ExcludeSelfLoopbackCapture.IsSupported)
            return false;

        // Keep the instance out of _selfExcluding until it is running, so a
        // failed start never leaves a half-open audio client behind.
        var capture = new ExcludeSelfLoopbackCapture();
        try
        {
            // The format is fixed at 48 kHz stereo 16-bit, so ConvertToTargetFormat maps each
            // input sample one-to-one on this path.
            _captureFormat = capture.WaveFormat;
            capture.DataAvailable += OnDataAvailable;
            capture.Start();
            // Reached only after Start returns. Task.GetAwaiter().GetResult() rethrows the
            // original exception type, so activation timeouts and COM errors reach the filter
            // below.
            _selfExcluding = capture;
            return true;
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException
            or TimeoutException or InvalidOperationException or EntryPointNotFoundException
            or DllNotFoundException or ArgumentException or UnauthorizedAccessException
            or NotImplementedException)
        {
            // Detaches and releases the partly started client and clears the format, leaving the
            // fields as they were before the attempt.
            capture.DataAvailable -= OnDataAvailable;
            capture.Dispose();
            _captureFormat = null;
            return false;
        }
    }

    /// <summary>
    /// Safe to call repeatedly, since each source is nulled after release. Each handler is removed
    /// before its source is disposed.
    /// </summary>
    public void Stop()
    {
        if (_selfExcluding != null)
        {
            _selfExcluding.DataAvailable -= OnDataAvailable;
            _selfExcluding.Dispose();
            _selfExcluding = null;
        }
        if (_capture != null)
        {
            _capture.DataAvailable -= OnDataAvailable;
            // Errors from StopRecording are swallowed so the source is still disposed.
            try { _capture.StopRecording(); } catch { }
            _capture.Dispose();
            _capture = null;
        }
        // Clearing the encoder makes any callback still in flight return early; the partial frame
        // is discarded.
        _encoder = null;
        _resampleBufferOffset = 0;
    }

    /// <summary>
    /// Runs on the capture source's thread. The incoming buffer may be reused by the source, so it
    /// is copied into a new array by ConvertToTargetFormat before anything else.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (_encoder == null || _resampleBuffer == null || e.BytesRecorded == 0) return;

        // Convert captured audio to target format (48kHz stereo 16-bit)
        var converted = ConvertToTargetFormat(e.Buffer, e.BytesRecorded);
        if (converted.Length == 0) return;

        // Append to resample buffer
        int offset = 0;
        // Splits the converted bytes across frame boundaries. Example: a 10 ms callback at 48 kHz
        // gives 1920 bytes, so two callbacks fill one 3840-byte frame; a 5000-byte chunk fills a
        // frame, encodes it, and leaves 1160 bytes pending.
        while (offset < converted.Length)
        {
            int available = _frameSizeBytes - _resampleBufferOffset;
            int remaining = converted.Length - offset;
            int toCopy = Math.Min(available, remaining);

            Buffer.BlockCopy(converted, offset, _resampleBuffer, _resampleBufferOffset, toCopy);
            _resampleBufferOffset += toCopy;
            offset += toCopy;

            // When we have a full frame, encode it
            if (_resampleBufferOffset >= _frameSizeBytes)
            {
                // The offset is reset even when encoding produced no data, so a failed frame is
                // dropped rather than retried.
                EncodeAndEmit();
                _resampleBufferOffset = 0;
            }
        }
    }

    /// <summary>
    /// Reads exactly one frame from the start of _resampleBuffer; the caller must only call this
    /// when the frame is full.
    /// </summary>
    private void EncodeAndEmit()
    {
        if (_encoder == null || _resampleBuffer == null) return;

        // Convert PCM bytes to short array for Opus
        var pcmShorts = new short[_frameSizeSamples * TargetChannels];
        // Reinterprets the little-endian byte pairs written by ConvertToTargetFormat as
        // interleaved L/R shorts.
        Buffer.BlockCopy(_resampleBuffer, 0, pcmShorts, 0, _frameSizeBytes);

        // Find peak amplitude (for audio level meter)
        int peak = 0;
        // Peak is the largest absolute sample. Widening to int keeps -32768 from overflowing, so
        // its peak of 32768 maps to exactly 1.0 below.
        foreach (var s in pcmShorts)
            peak = Math.Max(peak, Math.Abs((int)s));

        var opusBuffer = new byte[4000];
        int encodedBytes = _encoder.Encode(pcmShorts, 0, _frameSizeSamples, opusBuffer, 0, opusBuffer.Length);

        // Frames the encoder reports as empty or failed are not emitted.
        if (encodedBytes <= 0) return;

        var opusData = new byte[encodedBytes];
        Buffer.BlockCopy(opusBuffer, 0, opusData, 0, encodedBytes);

        var captured = new CapturedAudio
        {
            OpusData = opusData,
            SampleRate = TargetSampleRate,
            Channels = TargetChannels,
            FrameSize = _frameSizeSamples,
            Timestamp = Environment.TickCount64,
            Peak = peak / 32768f
        };

        // Subscribers run synchronously on the capture thread and receive their own copy of the
        // encoded bytes.
        AudioCaptured?.Invoke(captured);
    }

    /// <summary>
    /// Nearest-sample conversion to 48 kHz stereo 16-bit. Float input is read as-is, 16-bit input
    /// is scaled by 1/32768, and any other sample width contributes 0. Mono input is duplicated to
    /// both channels.
    /// </summary>
    private byte[] ConvertToTargetFormat(byte[] buffer, int bytesRecorded)
    {
        if (_captureFormat == null) return Array.Empty<byte>();

        int bytesPerSampleIn = _captureFormat.BitsPerSample / 8;
        int channelsIn = _captureFormat.Channels;
        int sampleRateIn = _captureFormat.SampleRate;

        // Number of input samples per channel
        int inSamples = bytesRecorded / (bytesPerSampleIn * channelsIn);

        // Simple approach: for each output sample, find nearest input sample
        int outSamples = (int)((long)inSamples * TargetSampleRate / sampleRateIn);
        // Example: 441 frames at 44.1 kHz gives 441 × 48000 / 44100 = 480 output frames. Inputs
        // that round down to zero output frames yield an empty array.
        if (outSamples == 0) return Array.Empty<byte>();
        var output = new byte[outSamples * TargetChannels * 2]; // 16-bit output

        for (int outIdx = 0; outIdx < outSamples; outIdx++)
        {
            // Example at 44.1 kHz: outIdx 479 → 479 × 44100 / 48000 ≈ 440.06 → input frame 440,
            // the last one, so the clamp below is not needed.
            int inIdx = (int)((double)outIdx * sampleRateIn / TargetSampleRate);
            if (inIdx >= inSamples) inIdx = inSamples - 1;

            for (int ch = 0; ch < TargetChannels; ch++)
            {
                int inChannel = ch < channelsIn ? ch : 0;
                float sampleFloat = 0f;

                int inByteOffset = (inIdx * channelsIn + inChannel) * bytesPerSampleIn;
                // Stops this output frame's channels if a truncated buffer would be read past
                // bytesRecorded; those output bytes stay zero.
                if (inByteOffset + bytesPerSampleIn > bytesRecorded)
                    break;

                if (_captureFormat.Encoding == WaveFormatEncoding.IeeeFloat && bytesPerSampleIn == 4)
                {
                    sampleFloat = BitConverter.ToSingle(buffer, inByteOffset);
                }
                else if (bytesPerSampleIn == 2)
                {
                    sampleFloat = BitConverter.ToInt16(buffer, inByteOffset) / 32768f;
                }

                // Float input can exceed ±1.0, so it is clamped before scaling to keep the short
                // conversion in range.
                sampleFloat = Math.Clamp(sampleFloat, -1f, 1f);
                short pcm = (short)(sampleFloat * 32767f);

                int outByteOffset = (outIdx * TargetChannels + ch) * 2;
                output[outByteOffset] = (byte)(pcm & 0xFF);
                output[outByteOffset + 1] = (byte)((pcm >> 8) & 0xFF);
            }
        }

        return output;
    }

    /// <summary>
    /// Idempotent; disposal only stops capture.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}

/// <summary>
/// Single construction point that hands out the capture through its interface.
/// </summary>
public static class AudioCaptureFactory
{
    public static IAudioCapture Create() => new AudioCapture();
}

/// <summary>
/// System-audio loopback that excludes this process, built on Windows 10 19041+
/// process-loopback activation (VAD\Process_Loopback). NAudio's WasapiLoopbackCapture
/// cannot do this: process loopback needs an event-driven shared loopback client
/// activated asynchronously.
/// </summary>
internal sealed class ExcludeSelfLoopbackCapture : IDisposable
{
    private const string ProcessLoopbackDevice = @"VAD\Process_Loopback";
    /// <summary>
    /// PROPVARIANT type tag for a blob, used to wrap the activation parameters.
    /// </summary>
    private const ushort VtBlob = 65;
    private static readonly Guid AudioClientIid = new("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2");

    private static readonly TimeSpan ActivationTimeout = TimeSpan.FromSeconds(5);

    private AudioClient? _client;
    private AudioCaptureClient? _captureClient;
    private EventWaitHandle? _dataReady;
    private Thread? _thread;
    private volatile bool _stopping;

    [DllImport("Mmdevapi.dll", ExactSpelling = true, PreserveSig = false)]
    private static extern void ActivateAudioInterfaceAsync(
        [MarshalAs(UnmanagedType.LPWStr)] string deviceInterfacePath,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    /// <summary>
    /// Requested explicitly in Initialize instead of being queried from a device, since the
    /// process-loopback client has no mix format of its own.
    /// </summary>
    public WaveFormat WaveFormat { get; } = new(48000, 16, 2);

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event Action<Exception>? Failed;

    /// <summary>
    /// Process loopback exists only from build 19041 onward, so the check covers both the DLL
    /// export and the activation type.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041, 0);

    /// <summary>
    /// The calling thread still waits for activation, bounded by the timeout in Activate.
    /// </summary>
    public void Start()
    {
        // Activation can block; keep it off the calling thread.
        var client = Task.Run(() => Activate(Environment.ProcessId)).GetAwaiter().GetResult();
        _client = new AudioClient(client);
        _client.Initialize(
            AudioClientShareMode.Shared,
            AudioClientStreamFlags.Loopback | AudioClientStreamFlags.EventCallback,
            // 200 ms buffer (in 100-ns units)
            2_000_000, 0,
            WaveFormat, Guid.Empty);
        // Auto-reset, so each buffer-ready signal from the client wakes the capture loop once.
        _dataReady = new EventWaitHandle(false, EventResetMode.AutoReset);
        _client.SetEventHandle(_dataReady.SafeWaitHandle.DangerousGetHandle());
        _captureClient = _client.AudioCaptureClient;
        _client.Start();

        // Background thread, so a capture that is never disposed does not keep the process alive.
        _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "BelneTor audio capture" };
        _thread.Start();
    }

    /// <summary>
    /// Runs until Dispose sets _stopping. COM and invalid-operation errors end the loop and are
    /// reported through Failed unless a stop was requested.
    /// </summary>
    private void CaptureLoop()
    {
        int blockAlign = WaveFormat.BlockAlign;
        // 192000 bytes per second / 2 = 96000 bytes (500 ms). The buffer is reused for every
        // event, so handlers must copy what they keep before returning.
        byte[] buffer = new byte[WaveFormat.AverageBytesPerSecond / 2];
        try
        {
            while (!_stopping)
            {
                // The 100 ms wait timeout lets the loop notice _stopping even when no audio
                // arrives.
                if (!_dataReady!.WaitOne(100)) continue;

                // Drains every queued packet per wake-up, since one signal can cover several
                // packets.
                while (!_stopping && _captureClient!.GetNextPacketSize() > 0)
                {
                    IntPtr data = _captureClient.GetBuffer(out int frames, out var flags);
                    int bytes = frames * blockAlign;
                    // Grows the buffer for packets larger than 500 ms; it never shrinks.
                    if (bytes > buffer.Length) buffer = new byte[bytes];
                    if (flags.HasFlag(AudioClientBufferFlags.Silent))
                        Array.Clear(buffer, 0, bytes);
                    else if (bytes > 0)
                        Marshal.Copy(data, buffer, 0, bytes);
                    // Released before raising the event, so the client's buffer is not held while
                    // handlers run.
                    _captureClient.ReleaseBuffer(frames);

                    if (bytes > 0)
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, bytes));
                }
            }
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // Report abnormal loss only; a user-initiated Dispose() also lands here.
            if (!_stopping)
                Failed?.Invoke(ex);
        }
    }

    /// <summary>
    /// Builds the activation parameters in unmanaged memory, wraps them in a blob PROPVARIANT and
    /// waits up to five seconds for the asynchronous activation to complete.
    /// </summary>
    private static IAudioClient Activate(int processId)
    {
        var activationParams = new AudioClientActivationParams
        {
            ActivationType = 1, // AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK
            TargetProcessId = (uint)processId,
            ProcessLoopbackMode = 1, // PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE
        };

        // The blob size must match the native struct: three 4-byte fields, 12 bytes.
        int paramsSize = Marshal.SizeOf<AudioClientActivationParams>();
        IntPtr pParams = Marshal.AllocHGlobal(paramsSize);
        IntPtr pPropVariant = Marshal.AllocHGlobal(Marshal.SizeOf<BlobPropVariant>());
        try
        {
            Marshal.StructureToPtr(activationParams, pParams, false);
            Marshal.StructureToPtr(new BlobPropVariant
            {
                Vt = VtBlob,
                Size = (uint)paramsSize,
                Data = pParams,
            }, pPropVariant, false);

            var handler = new ActivationHandler();
            ActivateAudioInterfaceAsync(
                ProcessLoopbackDevice, AudioClientIid, pPropVariant, handler, out var operation);

            if (!handler.Completed.Wait(ActivationTimeout))
                throw new TimeoutException("Process loopback activation timed out");

            // GetActivateResult reports a failure HRESULT separately from the call itself, so it
            // is turned into an exception here.
            operation.GetActivateResult(out int hr, out object instance);
            Marshal.ThrowExceptionForHR(hr);
            return (IAudioClient)instance;
        }
        finally
        {
            // Both blocks are freed on every exit path, including timeout and activation failure.
            Marshal.FreeHGlobal(pPropVariant);
            Marshal.FreeHGlobal(pParams);
        }
    }

    /// <summary>
    /// Sets the stop flag first so the loop exits within about one wait interval, then waits up to
    /// one second before stopping and releasing the client.
    /// </summary>
    public void Dispose()
    {
        _stopping = true;
        _thread?.Join(TimeSpan.FromSeconds(1));
        try { _client?.Stop(); } catch (COMException) { }
        _captureClient?.Dispose();
        _client?.Dispose();
        _dataReady?.Dispose();
    }

    /// <summary>
    /// Marks the handler as free-threaded for COM (NAudio's own declaration is internal).
    /// </summary>
    [ComImport]
    [Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }

    /// <summary>
    /// Activation completion handler. Agile, so the callback may arrive on any thread.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class ActivationHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        /// <summary>
        /// Set by the completion callback on whatever thread the system uses; Activate waits on it.
        /// </summary>
        public ManualResetEventSlim Completed { get; } = new();

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
            => Completed.Set();
    }

    /// <summary>
    /// Field order and types follow the native process-loopback activation parameters;
    /// LayoutKind.Sequential keeps that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioClientActivationParams
    {
        public int ActivationType;
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    /// <summary>
    /// Mirrors a PROPVARIANT holding a BLOB: a 2-byte type tag, six reserved bytes, then the size
    /// and data pointer. Sequential layout pads before Data on 64-bit to match native alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlobPropVariant
    {
        public ushort Vt;
        public ushort Reserved1;
        public ushort Reserved2;
        public ushort Reserved3;
        public uint Size;
        public IntPtr Data;
    }
}
