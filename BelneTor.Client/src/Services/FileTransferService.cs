using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using MessagePack;
using BelneTor.Core.Protocol;
using BelneTor.Network;

namespace BelneTor.Client.Services;

/// <summary>
/// File transfer over a peer link. The sender offers a file, the receiver accepts or rejects it,
/// chunks follow in order, then the sender's SHA-256; the receiver checks size and hash, keeps the
/// file under a safe unique name and answers with its own completion. Transfers are keyed per
/// connection and transfer id, since the ids come from the peer.
/// </summary>
public sealed class FileTransferService
{
    /// <summary>
    /// Chunk size drives both the read buffer and ChunkCount, so sender and receiver agree on the
    /// number of chunks.
    /// </summary>
    public const int ChunkSize = 64 * 1024;
    private static readonly MessagePackSerializerOptions MsgPackOptions =
        MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData);

    /// <summary>
    /// Transfers are keyed by connection and id together, so two peers that pick the same id never
    /// share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<(StreamConnection, string), Outgoing> _outgoing = new();
    private readonly ConcurrentDictionary<(StreamConnection, string), Incoming> _incoming = new();

    /// <summary>Key and percent (0–100).</summary>
    public event Action<string, double>? TransferProgress;
    /// <summary>Key, success and a message: the saved name for a received file, the reason on failure.</summary>
    public event Action<string, bool, string?>? TransferCompleted;

    public async Task<OutgoingFileTicket> SendFileAsync(StreamConnection connection, string path, string localDeviceId)
    {
        // The size is read before anything is registered, so a missing file throws without leaving
        // state behind.
        var size = new FileInfo(path).Length;
        var transferId = Guid.NewGuid().ToString("N");
        var state = new Outgoing(connection, transferId, path, size);
        // The transfer is registered before the offer goes out, so a quick response always finds
        // it.
        _outgoing[(connection, transferId)] = state;
        try
        {
            await SendAsync(connection, MessageType.FileTransferRequest, new FileTransferRequestMessage
            {
                TransferId = transferId,
                FileName = Path.GetFileName(path),
                FileSize = size,
                SenderDeviceId = localDeviceId,
                TotalChunks = ChunkCount(size)
            }).ConfigureAwait(false);
        }
        catch
        {
            // A failed offer is unregistered, so no entry is left waiting for a response that will
            // never come.
            _outgoing.TryRemove((connection, transferId), out _);
            throw;
        }
        return new OutgoingFileTicket(state.Key, Path.GetFileName(path), size);
    }

    public void HandleResponse(StreamConnection connection, FileTransferResponseMessage response)
    {
        // Only the first accepting response starts sending. A repeat, or a response for an unknown
        // id, is ignored.
        if (!_outgoing.TryGetValue((connection, response.TransferId), out var state) || state.Started) return;
        if (!response.Accepted)
        {
            Finish(state, false, "Alıcı dosyayı reddetti");
            return;
        }
        state.Started = true;
        // This is not awaited. SendChunksAsync reports its own failures through Finish.
        _ = SendChunksAsync(state);
    }

    private async Task SendChunksAsync(Outgoing state)
    {
        try
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var file = new FileStream(state.Path, FileMode.Open, FileAccess.Read, FileShare.Read, ChunkSize, true);
            var buffer = new byte[ChunkSize];
            long sent = 0;
            for (var index = 0; ; index++)
            {
                // With throwOnEndOfStream false, every read fills the buffer except the last.
                // Every chunk but the final one is then exactly ChunkSize, which matches the
                // TotalChunks the receiver expects.
                var read = await file.ReadAtLeastAsync(buffer, buffer.Length, false, state.Cancel.Token).ConfigureAwait(false);
                if (read == 0) break;
                sha.AppendData(buffer, 0, read);
                await SendAsync(state.Connection, MessageType.FileTransferData, new FileTransferDataMessage
                {
                    TransferId = state.TransferId, ChunkIndex = index, Data = buffer[..read]
                }, state.Cancel.Token).ConfigureAwait(false);
                sent += read;
                TransferProgress?.Invoke(state.Key, state.Size == 0 ? 100 : sent * 100.0 / state.Size);
            }
            // The receiver's own completion (HandleComplete) finishes the transfer.
            await SendAsync(state.Connection, MessageType.FileTransferComplete, new FileTransferCompleteMessage
            {
                TransferId = state.TransferId, Success = true, Checksum = Convert.ToHexString(sha.GetHashAndReset())
            }, state.Cancel.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ObjectDisposedException or InvalidOperationException)
        {
            Finish(state, false, "Dosya gönderilemedi: " + ex.Message);
        }
    }

    public async Task<string> AcceptAsync(IncomingFileOffer offer, string downloadsDir)
    {
        Directory.CreateDirectory(downloadsDir);
        var name = SafeFileName(offer.FileName);
        // The leading dot and random suffix keep the partial file apart from the final name and
        // from other receives of the same name. CreateNew throws rather than overwrite.
        var temp = Path.Combine(downloadsDir, "." + name + "." + Guid.NewGuid().ToString("N")[..8] + ".part");
        var state = new Incoming(offer, downloadsDir, name, temp,
            new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None));
        // A second accept of the same offer is refused, and its own temp file is removed.
        if (!_incoming.TryAdd((offer.Connection, offer.TransferId), state))
        {
            state.Discard();
            throw new InvalidOperationException("Bu dosya zaten alınıyor");
        }
        try
        {
            await SendAsync(offer.Connection, MessageType.FileTransferResponse,
                new FileTransferResponseMessage { TransferId = offer.TransferId, Accepted = true }).ConfigureAwait(false);
        }
        catch
        {
            // A failed response send undoes the registration and deletes the temp file.
            _incoming.TryRemove((offer.Connection, offer.TransferId), out _);
            state.Discard();
            throw;
        }
        return state.Key;
    }

    public Task RejectAsync(IncomingFileOffer offer) =>
        SendAsync(offer.Connection, MessageType.FileTransferResponse,
            new FileTransferResponseMessage { TransferId = offer.TransferId, Accepted = false });

    public void HandleData(StreamConnection connection, FileTransferDataMessage data)
    {
        if (!_incoming.TryGetValue((connection, data.TransferId), out var state)) return;
        string? error = null;
        // Data, completion, cancel and close can arrive on different threads. This per-transfer
        // lock keeps the stream, hash and counters consistent.
        lock (state)
        {
            // Done is set on failure or after the move, so chunks arriving late are dropped.
            if (state.Done) return;
            // Chunks come in order over one link; a gap, a repeat or more bytes than offered is refused.
            if (data.ChunkIndex != state.NextChunk || data.ChunkIndex >= state.Offer.TotalChunks
                || state.Received + data.Data.Length > state.Offer.FileSize)
                error = "Dosya verisi beklenenle uyuşmuyor";
            else
            {
                try
                {
                    state.File.Write(data.Data);
                    state.Hash.AppendData(data.Data);
                    state.Received += data.Data.Length;
                    state.NextChunk++;
                }
                catch (IOException ex)
                {
                    error = "Dosya yazılamadı: " + ex.Message;
                }
            }
        }
        if (error is not null)
        {
            // Failure is handled after the lock is released, so the send and the event do not run
            // under it.
            FailIncoming(state, error, notifyPeer: true);
            return;
        }
        TransferProgress?.Invoke(state.Key, state.Offer.FileSize == 0 ? 100 : state.Received * 100.0 / state.Offer.FileSize);
    }

    public void HandleComplete(StreamConnection connection, FileTransferCompleteMessage complete)
    {
        // An incoming completion carries the sender's checksum. An outgoing one is the receiver's
        // verdict.
        if (_incoming.TryGetValue((connection, complete.TransferId), out var incoming))
        {
            if (!complete.Success)
            {
                FailIncoming(incoming, complete.Error ?? "Gönderen aktarımı durdurdu", notifyPeer: false);
                return;
            }
            string? saved = null;
            lock (incoming)
            {
                if (incoming.Done) return;
                // GetHashAndReset consumes the running hash. After this the transfer either
                // succeeds or goes to FailIncoming.
                var hash = Convert.ToHexString(incoming.Hash.GetHashAndReset());
                // Byte count, chunk count and checksum must all match. The comparison ignores case
                // because ToHexString gives uppercase.
                if (incoming.Received == incoming.Offer.FileSize && incoming.NextChunk == incoming.Offer.TotalChunks
                    && string.Equals(hash, complete.Checksum, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The stream is closed first so the temp file can be moved.
                        incoming.File.Dispose();
                        // A taken name gets a counter: "a.txt" becomes "a (1).txt", then "a
                        // (2).txt".
                        saved = UniquePath(incoming.Directory, incoming.Name);
                        File.Move(incoming.TempPath, saved);
                        incoming.Done = true;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // A failed move falls through to the failure path below, which deletes the
                        // temp file.
                        saved = null;
                    }
                }
            }
            if (saved is null)
            {
                FailIncoming(incoming, "Dosya doğrulanamadı (SHA-256 uyuşmadı)", notifyPeer: true);
                return;
            }
            // The entry is removed only on success. The reply echoes the checksum so the sender's
            // HandleComplete can finish.
            _incoming.TryRemove((connection, complete.TransferId), out _);
            _ = SendQuietlyAsync(connection, MessageType.FileTransferComplete, new FileTransferCompleteMessage
            {
                TransferId = complete.TransferId, Success = true, Checksum = complete.Checksum
            });
            TransferCompleted?.Invoke(incoming.Key, true, saved);
            return;
        }

        if (_outgoing.TryGetValue((connection, complete.TransferId), out var outgoing))
            Finish(outgoing, complete.Success, complete.Success ? null : complete.Error ?? "Alıcı dosyayı doğrulayamadı");
    }

    public void Cancel(string key)
    {
        // Keys carry an "out:" or "in:" prefix, so a key matches entries in only one table.
        foreach (var outgoing in _outgoing.Values.Where(o => o.Key == key))
        {
            // The peer is told before the local Finish. Finish also cancels the chunk loop.
            _ = SendQuietlyAsync(outgoing.Connection, MessageType.FileTransferComplete, new FileTransferCompleteMessage
            {
                TransferId = outgoing.TransferId, Success = false, Error = "Gönderen aktarımı iptal etti"
            });
            Finish(outgoing, false, "İptal edildi");
        }
        foreach (var incoming in _incoming.Values.Where(i => i.Key == key))
            FailIncoming(incoming, "İptal edildi", notifyPeer: true);
    }

    public void ConnectionClosed(StreamConnection connection)
    {
        foreach (var outgoing in _outgoing.Values.Where(o => o.Connection == connection))
            Finish(outgoing, false, "Bağlantı kapandı");
        // The link is gone, so the peer is not notified.
        foreach (var incoming in _incoming.Values.Where(i => i.Offer.Connection == connection))
            FailIncoming(incoming, "Bağlantı kapandı", notifyPeer: false);
    }

    private void Finish(Outgoing state, bool success, string? message)
    {
        // TryRemove lets only the first caller finish, even when cancel, close and completion
        // race.
        if (!_outgoing.TryRemove((state.Connection, state.TransferId), out _)) return;
        state.Cancel.Cancel();
        state.Cancel.Dispose();
        TransferCompleted?.Invoke(state.Key, success, message);
    }

    private void FailIncoming(Incoming state, string message, bool notifyPeer)
    {
        // The same single-winner rule applies to incoming transfers. The Done check below also
        // guards against a successful move.
        if (!_incoming.TryRemove((state.Offer.Connection, state.Offer.TransferId), out _)) return;
        lock (state)
        {
            if (state.Done) return;
            state.Done = true;
            state.Discard();
        }
        if (notifyPeer)
            _ = SendQuietlyAsync(state.Offer.Connection, MessageType.FileTransferComplete, new FileTransferCompleteMessage
            {
                TransferId = state.Offer.TransferId, Success = false, Error = message
            });
        TransferCompleted?.Invoke(state.Key, false, message);
    }

    /// <summary>
    /// This rounds up. 150,000 bytes gives (150000 + 65535) / 65536 = 3 chunks, and 0 bytes gives 0
    /// chunks.
    /// </summary>
    private static int ChunkCount(long size) => (int)((size + ChunkSize - 1) / ChunkSize);

    /// <summary>Only the last path segment counts, so a name like "../../x" lands inside the folder.</summary>
    private static string SafeFileName(string name)
    {
        // Backslashes become slashes so Windows separators are stripped on every OS:
        // "..\\..\\x.txt" becomes "x.txt".
        var safe = Path.GetFileName(name.Replace('\\', '/'));
        foreach (var c in Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '_');
        // Leading dots are removed so the result is never hidden, ".", or "..". An empty result
        // falls back to a fixed name.
        safe = safe.Trim().TrimStart('.');
        return safe.Length == 0 ? "dosya" : safe;
    }

    private static string UniquePath(string directory, string name)
    {
        var path = Path.Combine(directory, name);
        var stem = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        for (var i = 1; File.Exists(path); i++)
            path = Path.Combine(directory, $"{stem} ({i}){ext}");
        return path;
    }

    private static Task SendAsync<T>(StreamConnection connection, MessageType type, T message, CancellationToken ct = default) =>
        connection.SendAsync(type, MessagePackSerializer.Serialize(message, MsgPackOptions), ct);

    /// <summary>
    /// This is for best-effort notices. Send failures on a closing link are swallowed.
    /// </summary>
    private static async Task SendQuietlyAsync<T>(StreamConnection connection, MessageType type, T message)
    {
        try
        {
            await SendAsync(connection, type, message).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
        }
    }

    private sealed class Outgoing(StreamConnection connection, string transferId, string path, long size)
    {
        public StreamConnection Connection { get; } = connection;
        public string TransferId { get; } = transferId;
        public string Path { get; } = path;
        public long Size { get; } = size;
        public string Key { get; } = "out:" + transferId;
        public CancellationTokenSource Cancel { get; } = new();
        public bool Started;
    }

    private sealed class Incoming(IncomingFileOffer offer, string directory, string name, string tempPath, FileStream file)
    {
        public IncomingFileOffer Offer { get; } = offer;
        public string Directory { get; } = directory;
        public string Name { get; } = name;
        public string TempPath { get; } = tempPath;
        public FileStream File { get; } = file;
        public IncrementalHash Hash { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public string Key { get; } = "in:" + offer.TransferId;
        public int NextChunk;
        public long Received;
        public bool Done;

        public void Discard()
        {
            // The stream is closed before the delete. A delete that fails leaves the temp file in
            // place without an error.
            File.Dispose();
            try { System.IO.File.Delete(TempPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
