namespace BelneTor.Client.Services;

/// <summary>
/// Konuşanlar: oturum başına biri, ayrıca ev sahibinin katılımcı listesiyle bildirdiği, o oturum
/// üzerinden iletilen diğer katılımcılar. Alım döngüleri ve arayüz aynı anda kullanır.
/// </summary>
public sealed class SpeakerRegistry
{
    private readonly object _lock = new();
    private readonly Dictionary<RemoteSession, Speaker> _direct = new();
    private readonly Dictionary<(RemoteSession Session, string SourceId), Speaker> _relayed = new();

    public Speaker Add(RemoteSession session, string? deviceIdText, string name)
    {
        var speaker = new Speaker(deviceIdText, name);
        lock (_lock) _direct[session] = speaker;
        return speaker;
    }

    /// <summary>Drops the session's speaker and every speaker relayed over it.</summary>
    public void Remove(RemoteSession session)
    {
        lock (_lock)
        {
            _direct.Remove(session);
            foreach (var key in _relayed.Keys.Where(k => k.Session == session).ToList())
                _relayed.Remove(key);
        }
    }

    public Speaker? Find(RemoteSession session)
    {
        lock (_lock) return _direct.GetValueOrDefault(session);
    }

    public Speaker AddRelayed(RemoteSession session, string sourceId, string deviceIdText, string name)
    {
        var speaker = new Speaker(deviceIdText, name);
        lock (_lock) _relayed[(session, sourceId)] = speaker;
        return speaker;
    }

    public Speaker? FindRelayed(RemoteSession session, string sourceId)
    {
        lock (_lock) return _relayed.GetValueOrDefault((session, sourceId));
    }

    public void RemoveRelayed(RemoteSession session, string sourceId)
    {
        lock (_lock) _relayed.Remove((session, sourceId));
    }

    /// <summary>Every speaker, direct ones first; the strips poll this.</summary>
    public IReadOnlyList<Speaker> Snapshot()
    {
        lock (_lock) return _direct.Values.Concat(_relayed.Values).ToList();
    }
}
