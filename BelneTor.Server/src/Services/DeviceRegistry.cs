using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using BelneTor.Core;
using BelneTor.Core.Protocol;
using BelneTor.Server.Configuration;

namespace BelneTor.Server.Services;

/// <summary>Endpoints a device reported about itself (see OnlineDevice.Endpoints).</summary>
public sealed record DeviceEndpoints(IReadOnlyList<System.Net.IPAddress> LanAddresses, int ListenPort, int MappedPublicPort)
{
    /// <summary>An unset set of endpoints.</summary>
    public static readonly DeviceEndpoints None = new([], 0, 0);
}

/// <summary>Live state of a device with a connected signaling WebSocket.</summary>
public sealed class OnlineDevice
{
    /// <summary>The device's stable BelneTor ID.</summary>
    public required string DeviceId { get; init; }
    /// <summary>The SignalR connection id of its WebSocket.</summary>
    public required string ConnectionId { get; init; }
    /// <summary>The protocol version the device speaks.</summary>
    public required int ProtocolVersion { get; init; }
    /// <summary>The public address the device's TCP connection arrived from.</summary>
    public System.Net.IPAddress? ObservedAddress { get; init; }
    /// <summary>Endpoints the device reported; empty until it reports some.</summary>
    public DeviceEndpoints Endpoints { get; set; } = DeviceEndpoints.None;
    /// <summary>When the device last showed activity (connected, heartbeat, or endpoints).</summary>
    public DateTimeOffset LastSeen { get; set; }
    /// <summary>Aborts the device's connection; used to disconnect one that lost a takeover race.</summary>
    internal Action? Abort { get; init; }
}

/// <summary>What a device announces when it connects.</summary>
public sealed record DeviceRegistration(
    string ConnectionId,
    string? PreferredId,
    byte[]? DeviceSecret,
    int ProtocolVersion,
    System.Net.IPAddress? ObservedAddress,
    Action Abort);

/// <summary>The result of a registration attempt.</summary>
public sealed record RegistrationOutcome(
    bool Success,
    string DeviceId,
    string? Error,
    bool PreferredIdRejected,
    Action? SupersededAbort,
    string? SupersededConnectionId);

/// <summary>A persisted device binding.</summary>
public sealed record DeviceBindingRecord(string DeviceId, byte[] SecretSha256, DateTimeOffset LastSeenUtc);

/// <summary>
/// The coordination server's directory: binds a stable device id to its persisted secret
/// hash, tracks which devices are online and where they can be reached. Mutations serialize
/// on one lock; lookups read concurrent dictionaries.
/// </summary>
public sealed class DeviceRegistry
{
    private readonly SignalingOptions _options;
    private readonly TimeProvider _time;
    private readonly KeyedRateLimiter _newDeviceLimiter;
    private readonly object _gate = new();
    private readonly Dictionary<string, Binding> _bindings = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, OnlineDevice> _online = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> _connectionToDevice = new(StringComparer.Ordinal);
    private long _version;

    public DeviceRegistry(IOptions<SignalingOptions>? options = null, TimeProvider? time = null)
    {
        _options = options?.Value ?? new SignalingOptions();
        _time = time ?? TimeProvider.System;
        _newDeviceLimiter = new KeyedRateLimiter(_options.NewDevicesPerAddressPerHour,
            TimeSpan.FromHours(1), 50_000, _time);
    }

    public bool AllowLegacyRegistration => _options.AllowLegacyRegistration;

    /// <summary>Monotonically increasing counter bumped on every mutation; read lock-free.</summary>
    public long Version => Interlocked.Read(ref _version);
    /// <summary>Number of bound devices (all, online and persisted).</summary>
    public int DeviceCount { get { lock (_gate) { return _bindings.Count; } } }
    /// <summary>Number of devices with a live WebSocket.</summary>
    public int OnlineCount => _online.Count;

    public RegistrationOutcome Register(DeviceRegistration request)
    {
        // Hashing happens before taking the lock, keeping the critical section short.
        var secretHash = request.DeviceSecret is null ? null : SHA256.HashData(request.DeviceSecret);
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            // Drop any earlier claim held by this same connection first, so re-registering never
            // leaves a stale mapping behind. If that claim was anonymous, its binding is forgotten
            // here.
            ReleaseConnectionLocked(request.ConnectionId, now);

            string? deviceId = null;
            var preferredIdRejected = false;
            OnlineDevice? superseded = null;
            Binding? binding = null;

            if (request.PreferredId is not null && DeviceId.IsValid(request.PreferredId))
            {
                var preferred = request.PreferredId;
                if (_bindings.TryGetValue(preferred, out var existing))
                {
                    _online.TryGetValue(preferred, out var onlineNow);
                    if (existing.SecretHash is not null)
                    {
                        // The comparison takes the same time wherever the hashes differ. A claimed
                        // binding with no secret supplied is rejected too.
                        if (secretHash is not null && CryptographicOperations.FixedTimeEquals(existing.SecretHash, secretHash))
                        {
                            deviceId = preferred;                       // same device, reconnecting
                            binding = existing;
                            // The caller receives this claimant's Abort and connection id and is
                            // expected to disconnect it. The current connection cannot be the one
                            // replaced, because it was released above.
                            superseded = onlineNow;                     // takeover: previous claimant is replaced
                        }
                        else
                        {
                            // A rejected preferred id falls through to the generation below, so
                            // the device still registers, under a fresh id.
                            preferredIdRejected = true;                 // wrong secret
                        }
                    }
                    else if (onlineNow is null)
                    {
                        deviceId = preferred;                           // unclaimed and free: adopt
                        binding = existing;
                        if (secretHash is not null)
                        {
                            // Adopting with a secret claims the binding, which then appears in
                            // SnapshotBindings, hence the version bump.
                            existing.SecretHash = secretHash;
                            Interlocked.Increment(ref _version);
                        }
                    }
                    else
                    {
                        preferredIdRejected = true;                     // unclaimed but online elsewhere
                    }
                }
                else
                {
                    // A new preferred id without a secret is not counted against the per-address
                    // budget, but a generated id always is.
                    var error = TryMakeRoomLocked(request.ObservedAddress, countAgainstBudget: secretHash is not null, now);
                    if (error is not null)
                        return Failure(error);
                    deviceId = preferred;
                    binding = AddBindingLocked(preferred, secretHash, now);
                }
            }
            else if (request.PreferredId is not null)
            {
                // A malformed id is treated like no preference; a fresh id is generated below.
                preferredIdRejected = true;                             // malformed preferred id
            }

            if (deviceId is null)
            {
                var error = TryMakeRoomLocked(request.ObservedAddress, countAgainstBudget: true, now);
                if (error is not null)
                    return Failure(error);
                // This retries until the id is unused. MaxDevices caps how many ids are taken.
                do
                {
                    deviceId = DeviceId.Generate();
                } while (_bindings.ContainsKey(deviceId));
                binding = AddBindingLocked(deviceId, secretHash, now);
            }

            // Unmapping the replaced connection means its later Unregister finds nothing. Without
            // this, it would tear down the new claimant's online entry and touch the binding.
            if (superseded is not null)
                _connectionToDevice.TryRemove(superseded.ConnectionId, out _);

            // Every path that sets deviceId also sets binding.
            binding!.LastSeen = now;
            _online[deviceId] = new OnlineDevice
            {
                DeviceId = deviceId,
                ConnectionId = request.ConnectionId,
                ProtocolVersion = request.ProtocolVersion,
                ObservedAddress = request.ObservedAddress,
                LastSeen = now,
                Abort = request.Abort,
            };
            _connectionToDevice[request.ConnectionId] = deviceId;

            return new RegistrationOutcome(true, deviceId, null, preferredIdRejected,
                superseded?.Abort, superseded?.ConnectionId);
        }
    }

    /// <summary>Releases a connection's claim; its binding stays (claimed) or is forgotten (anonymous).</summary>
    public void Unregister(string connectionId)
    {
        lock (_gate)
            ReleaseConnectionLocked(connectionId, _time.GetUtcNow());
    }

    public string? GetDeviceId(string connectionId) =>
        _connectionToDevice.TryGetValue(connectionId, out var deviceId) ? deviceId : null;

    public OnlineDevice? GetOnline(string deviceId) =>
        _online.TryGetValue(deviceId, out var online) ? online : null;

    public OnlineDevice? GetOnlineByConnection(string connectionId) =>
        GetDeviceId(connectionId) is { } deviceId && GetOnline(deviceId) is { ConnectionId: var id } online && id == connectionId
            ? online
            : null;

    public string? GetConnectionId(string deviceId) => GetOnline(deviceId)?.ConnectionId;
    public bool IsOnline(string deviceId) => _online.ContainsKey(deviceId);

    /// <summary>Records a device's self-reported endpoints.</summary>
    public void UpdateEndpoints(string connectionId, DeviceEndpoints endpoints)
    {
        if (GetOnlineByConnection(connectionId) is { } online)
        {
            // Online entries are updated without _gate. Only the matching connection's entry is
            // changed.
            online.Endpoints = endpoints;
            online.LastSeen = _time.GetUtcNow();
        }
    }

    public void Touch(string connectionId)
    {
        if (GetOnlineByConnection(connectionId) is { } online)
            online.LastSeen = _time.GetUtcNow();
    }

    /// <summary>
    /// Drops device bindings inactive for longer than the retention window.
    /// Online devices are never pruned.
    /// </summary>
    public int Prune()
    {
        var cutoff = _time.GetUtcNow() - TimeSpan.FromDays(_options.DeviceRetentionDays);
        var removed = 0;
        lock (_gate)
        {
            // Copying first lets entries be removed while iterating.
            foreach (var binding in _bindings.Values.ToList())
            {
                if (binding.LastSeen < cutoff && !_online.ContainsKey(binding.DeviceId))
                {
                    _bindings.Remove(binding.DeviceId);
                    removed++;
                }
            }
            if (removed > 0)
                Interlocked.Increment(ref _version);
        }
        // This runs outside _gate; the limiter is only used here and in TryMakeRoomLocked.
        _newDeviceLimiter.Prune();
        return removed;
    }

    /// <summary>Snapshot of the claimed bindings, for persistence.</summary>
    public IReadOnlyList<DeviceBindingRecord> SnapshotBindings()
    {
        lock (_gate)
            return _bindings.Values
                .Where(b => b.SecretHash is not null)
                .Select(b => new DeviceBindingRecord(b.DeviceId, b.SecretHash!.ToArray(), b.LastSeen))
                .ToList();
    }

    /// <summary>Loads persisted bindings at startup; no device is online yet.</summary>
    public void LoadBindings(IEnumerable<DeviceBindingRecord> records)
    {
        lock (_gate)
        {
            foreach (var record in records)
            {
                // Records with an invalid id or a hash that is not SHA-256 sized are skipped
                // silently. A later record with the same id overwrites an earlier one.
                if (DeviceId.IsValid(record.DeviceId) && record.SecretSha256.Length == SHA256.HashSizeInBytes)
                    _bindings[record.DeviceId] = new Binding(record.DeviceId, record.SecretSha256.ToArray(), record.LastSeenUtc);
            }
        }
    }

    /// <summary>Caller holds _gate.</summary>
    private Binding AddBindingLocked(string deviceId, byte[]? secretHash, DateTimeOffset now)
    {
        var binding = new Binding(deviceId, secretHash, now);
        _bindings[deviceId] = binding;
        // Anonymous bindings are left out of SnapshotBindings, so adding one does not bump the
        // version.
        if (secretHash is not null)
            Interlocked.Increment(ref _version);
        return binding;
    }

    /// <summary>
    /// Caller holds _gate. Ensures a new binding fits: picks one offline device to evict if the
    /// registry is full, checks the per-address budget, then evicts it. Returns an error code, or null.
    /// </summary>
    private string? TryMakeRoomLocked(System.Net.IPAddress? observed, bool countAgainstBudget, DateTimeOffset now)
    {
        // When full, evict the offline binding with the oldest LastSeen; online ones are never
        // chosen.
        Binding? victim = null;
        if (_bindings.Count >= _options.MaxDevices)
        {
            foreach (var binding in _bindings.Values)
            {
                if (!_online.ContainsKey(binding.DeviceId) && (victim is null || binding.LastSeen < victim.LastSeen))
                    victim = binding;
            }
            // Every binding is online, so there is nothing to evict.
            if (victim is null)
                return RegistrationErrors.RegistryFull;
        }
        // The budget is checked before the eviction, so a refused attempt evicts no one.
        if (countAgainstBudget && !_newDeviceLimiter.TryAcquire(NetAddress.PartitionKey(observed)))
            return RegistrationErrors.RateLimited;
        if (victim is not null)
        {
            _bindings.Remove(victim.DeviceId);
            Interlocked.Increment(ref _version);
        }
        return null;
    }

    /// <summary>Caller holds _gate. Releases a connection; drops its binding if it was anonymous.</summary>
    private void ReleaseConnectionLocked(string connectionId, DateTimeOffset now)
    {
        if (!_connectionToDevice.TryRemove(connectionId, out var deviceId))
            return;
        if (_online.TryGetValue(deviceId, out var online) && online.ConnectionId == connectionId)
            _online.TryRemove(new KeyValuePair<string, OnlineDevice>(deviceId, online));
        if (_bindings.TryGetValue(deviceId, out var binding))
        {
            if (binding.SecretHash is null)
                _bindings.Remove(deviceId);        // anonymous device that never claimed: forget it
            else
            {
                // Refreshing LastSeen on disconnect starts the retention window from when the
                // device went offline.
                binding.LastSeen = now;
                Interlocked.Increment(ref _version);
            }
        }
    }

    /// <summary>
    /// DeviceId is empty on failure and must not be used.
    /// </summary>
    private static RegistrationOutcome Failure(string error) =>
        new(false, string.Empty, error, false, null, null);

    private sealed class Binding(string deviceId, byte[]? secretHash, DateTimeOffset lastSeen)
    {
        public string DeviceId { get; } = deviceId;
        public byte[]? SecretHash { get; set; } = secretHash;
        public DateTimeOffset LastSeen { get; set; } = lastSeen;
    }
}
