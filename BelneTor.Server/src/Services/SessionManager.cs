using System.Collections.Concurrent;
using Microsoft.Extensions.Options;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;
using BelneTor.Server.Configuration;

namespace BelneTor.Server.Services;

/// <summary>
/// Sessions the hub brokered, from the connect request to their end, and the per-minute
/// request budgets of viewers and hosts.
/// </summary>
public sealed class SessionManager
{
    private readonly SignalingOptions _options;
    private readonly TimeProvider _time;
    private readonly KeyedRateLimiter _perViewer;
    private readonly KeyedRateLimiter _perHost;
    private readonly object _gate = new();
    private readonly ConcurrentDictionary<string, SessionInfo> _sessions = new(StringComparer.Ordinal);

    public SessionManager(IOptions<SignalingOptions>? options = null, TimeProvider? time = null)
    {
        _options = options?.Value ?? new SignalingOptions();
        _time = time ?? TimeProvider.System;
        _perViewer = new KeyedRateLimiter(_options.ConnectRequestsPerViewerPerMinute, TimeSpan.FromMinutes(1), 50_000, _time);
        _perHost = new KeyedRateLimiter(_options.ConnectRequestsPerHostPerMinute, TimeSpan.FromMinutes(1), 50_000, _time);
    }

    public int Count => _sessions.Count;

    /// <summary>Charges one request to both the viewer and the host; false, charging neither, when either is at its limit.</summary>
    public bool TryAcquireRequestSlot(string viewerId, string hostId)
    {
        lock (_gate)
        {
            if (_perViewer.IsLimited(viewerId) || _perHost.IsLimited(hostId))
                return false;
            return _perViewer.TryAcquire(viewerId) & _perHost.TryAcquire(hostId);
        }
    }

    /// <summary>A pending session under a new UUID, or null when MaxSessions are pending or active.</summary>
    public SessionInfo? TryCreateSession(string hostId, string viewerId, ConnectionPermissions granted)
    {
        lock (_gate)
        {
            if (_sessions.Count >= _options.MaxSessions)
                return null;
            var session = new SessionInfo
            {
                SessionId = Guid.NewGuid().ToString(),
                HostDeviceId = hostId,
                ViewerDeviceId = viewerId,
                GrantedPermissions = granted,
                StartedAt = _time.GetUtcNow().UtcDateTime,
            };
            _sessions[session.SessionId] = session;
            return session;
        }
    }

    public SessionInfo? GetSession(string id) => _sessions.TryGetValue(id, out var session) ? session : null;

    public void ActivateSession(string id)
    {
        if (GetSession(id) is { } session)
            session.State = SessionState.Active;
    }

    /// <summary>Removes the session; ending one already gone does nothing.</summary>
    public void EndSession(string id)
    {
        if (_sessions.TryRemove(id, out var session))
        {
            session.State = SessionState.Ended;
            session.EndedAt = _time.GetUtcNow().UtcDateTime;
        }
    }

    /// <summary>The sessions a device takes part in, as host or viewer.</summary>
    public List<SessionInfo> SessionsOf(string deviceId) =>
        _sessions.Values.Where(s => IsParticipant(s, deviceId)).ToList();

    public bool IsParticipant(SessionInfo session, string? deviceId) =>
        deviceId is not null && (session.HostDeviceId == deviceId || session.ViewerDeviceId == deviceId);

    /// <summary>Ends sessions older than MaxSessionHours and drops idle request budgets; returns the sessions ended.</summary>
    public int Prune()
    {
        var cutoff = _time.GetUtcNow().UtcDateTime - TimeSpan.FromHours(_options.MaxSessionHours);
        var removed = 0;
        foreach (var session in _sessions.Values)
        {
            if (session.StartedAt <= cutoff && _sessions.ContainsKey(session.SessionId))
            {
                EndSession(session.SessionId);
                removed++;
            }
        }
        _perViewer.Prune();
        _perHost.Prune();
        return removed;
    }
}
