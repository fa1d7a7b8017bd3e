/*
 * Sends captured system audio to every registered peer connection. Capture begins when a client is
 * added while not paused, and ends when the last client leaves or pausing is switched on; _gate
 * serializes these transitions with the pause flag. Each captured packet is serialized once and
 * sent to all clients without waiting. A connection that is closed or throws is dropped and
 * reported through ClientDisconnected. During the first three 10-second windows of each capture
 * run, Diagnostic also receives packet counts and peak levels.
 */
using System.Collections.Concurrent;
using MessagePack;
using BelneTor.Capture;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Protocol;
using BelneTor.Network;

namespace BelneTor.Client.Services;

public sealed class AudioBroadcaster : IDisposable
{
    private static readonly MessagePackSerializerOptions MsgPackOptions =
        MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData);

    private readonly ConcurrentDictionary<string, StreamConnection> _clients = new();
    private readonly object _gate = new();
    private IAudioCapture? _capture;
    private bool _disposed;
    private bool _broadcasting;

    private const int StatsWindowMs = 10_000;
    private const int StatsWindows = 3;
    private long _statsWindowStart;
    private int _statsPackets;
    private float _statsPeak;
    private int _statsWindowsReported;

    private bool _paused;
    public int ClientCount => _clients.Count;
    public bool IsBroadcasting => _broadcasting;
    public bool ExcludesOwnAudio => _capture?.ExcludesOwnAudio ?? false;
    public event Action<string>? ClientDisconnected;
    public event Action<string>? Diagnostic;

    public bool Paused
    {
        get { lock (_gate) return _paused; }
        set
        {
            lock (_gate)
            {
                if (_paused == value) return;
                _paused = value;
                // Pausing stops capture even while clients remain; resuming restarts it only if
                // someone is still connected.
                if (value)
                {
                    StopCapture();
                }
                else if (!_clients.IsEmpty)
                {
                    StartCapture();
                }
            }
        }
    }

    public void AddClient(string peerId, StreamConnection connection)
    {
        // If the peer id is already present, its connection is replaced by the new one.
        _clients[peerId] = connection;
        lock (_gate)
        {
            if (!_broadcasting && !_paused)
            {
                StartCapture();
            }
        }
    }

    public void RemoveClient(string peerId)
    {
        _clients.TryRemove(peerId, out _);
        lock (_gate)
        {
            // Capture stops only once no clients remain; StopCapture with nothing running just
            // clears the flag.
            if (_clients.IsEmpty)
            {
                StopCapture();
            }
        }
    }

    public bool HasClient(string peerId) => _clients.ContainsKey(peerId);

    private void StartCapture()
    {
        // Both callers hold _gate, and returning early keeps a single capture instance per
        // broadcast.
        if (_broadcasting)
        {
            return;
        }
        _capture = AudioCaptureFactory.Create();
        _capture.AudioCaptured += OnAudioCaptured;
        // Resetting the counters gives each new capture run its own three report windows.
        _statsWindowStart = 0;
        _statsPackets = 0;
        _statsPeak = 0;
        _statsWindowsReported = 0;
        if (_capture.Start())
        {
            _broadcasting = true;
            Diagnostic?.Invoke(_capture.ExcludesOwnAudio
                ? "Sistem sesi yakalanıyor (BelneTor'in kendi sesi hariç)"
                : "Sistem sesi yakalanıyor (varsayılan çıkışın tamamı)");
        }
        else
        {
            // After a failed start the handler is detached and the capture discarded;
            // _broadcasting stays false, so the next AddClient or unpause tries again.
            _capture.AudioCaptured -= OnAudioCaptured;
            _capture.Dispose();
            _capture = null;
            Diagnostic?.Invoke("Sistem sesi yakalanamadı; ses aktarılmayacak");
        }
    }

    private void ReportStats(float peak)
    {
        // The window opens at the first packet and closes on the first packet at least 10 s later,
        // which is counted in it. If packets arrive every 20 ms, that gives 501 packets per
        // report. After three reports the method returns at once.
        if (_statsWindowsReported >= StatsWindows)
        {
            return;
        }
        var now = Environment.TickCount64;
        if (_statsWindowStart == 0)
        {
            _statsWindowStart = now;
        }
        _statsPackets++;
        _statsPeak = Math.Max(_statsPeak, peak);
        if (now - _statsWindowStart < StatsWindowMs)
        {
            return;
        }
        _statsWindowsReported++;
        // A peak below 0.001 is reported as silence rather than as a percentage.
        var level = _statsPeak < 0.001f ? "sessiz (bu bilgisayarda çalan bir ses yok)" : $"en yüksek seviye %{_statsPeak * 100f:0.#}";
        Diagnostic?.Invoke($"Son {(now - _statsWindowStart) / 1000} sn: {_statsPackets} ses paketi gönderildi, {level}");
        _statsWindowStart = now;
        _statsPackets = 0;
        _statsPeak = 0;
    }

    private void StopCapture()
    {
        _broadcasting = false;
        if (_capture is not null)
        {
            // Detaching the handler before Stop and Dispose keeps this capture's later packets
            // from being forwarded.
            _capture.AudioCaptured -= OnAudioCaptured;
            _capture.Stop();
            _capture.Dispose();
            _capture = null;
        }
    }

    private void OnAudioCaptured(CapturedAudio audio)
    {
        if (_clients.IsEmpty)
        {
            return;
        }
        ReportStats(audio.Peak);
        var message = new AudioDataMessage
        {
            OpusData = audio.OpusData,
            SampleRate = audio.SampleRate,
            Channels = audio.Channels,
            Timestamp = audio.Timestamp,
            FrameSize = audio.FrameSize,
        };
        // The message is serialized once, and the same byte array is handed to every send.
        var msgPayload = MessagePackSerializer.Serialize(message, MsgPackOptions);
        foreach (var kv in _clients)
        {
            // Sends are not awaited, so a slow peer does not delay the others or the capture
            // callback.
            _ = SendToClientAsync(kv.Key, kv.Value, msgPayload);
        }
    }

    private async Task SendToClientAsync(string peerId, StreamConnection conn, byte[] payload)
    {
        try
        {
            // A closed or failing connection is removed and ClientDisconnected is raised once, by
            // the send that removes it; a newer connection under the same id stays.
            if (!conn.IsConnected)
            {
                if (_clients.TryRemove(new KeyValuePair<string, StreamConnection>(peerId, conn)))
                    ClientDisconnected?.Invoke(peerId);
                return;
            }
            await conn.SendAsync(MessageType.AudioData, payload).ConfigureAwait(false);
        }
        catch
        {
            if (_clients.TryRemove(new KeyValuePair<string, StreamConnection>(peerId, conn)))
                ClientDisconnected?.Invoke(peerId);
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing, and clearing the clients does not raise ClientDisconnected.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        StopCapture();
        _clients.Clear();
    }
}
