namespace BelneTor.Core.Services;

/// <summary>
/// Meeting-mode presenter authority: at most one participant controls the shared
/// screen; seizure is via offer → accept, never a silent steal. Pure state machine —
/// offers are perishable, and a presenter leaving the room clears authority.
/// </summary>
public sealed class PresenterHandover
{
    /// <summary>Offers are operator-local and perishable.</summary>
    public static readonly TimeSpan OfferTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Values are absolute expiry times on the caller's millisecond clock. An entry stays here
    /// after it expires until ExpireOffers, Decline, PeerLeft or an accept removes it.
    /// </summary>
    private readonly Dictionary<string, long> _offers = new(StringComparer.Ordinal); // peer → offer expiry

    /// <summary>The current presenter's id; null while the presenter seat is free.</summary>
    public string? Presenter { get; private set; }

    /// <summary>True when <paramref name="peerId"/> has a non-expired outstanding offer.</summary>
    public bool HasOffer(string peerId, long nowMs) => _offers.TryGetValue(peerId, out var expiry) && nowMs <= expiry;

    /// <summary>Peers with a non-expired offer right now.</summary>
    public IReadOnlyCollection<string> Offered(long nowMs)
        => _offers.Where(o => nowMs <= o.Value).Select(o => o.Key).ToList();

    /// <summary>Records the outstanding offer (called when the request is queued). Refuses
    /// while a presenter holds authority — there is nothing to hand over — or while the
    /// same peer already has an unexpired offer out.</summary>
    public bool TryOffer(string peerId, long nowMs)
    {
        // An expired offer from the same peer does not block this. The line below overwrites it
        // with a fresh expiry.
        if (Presenter is not null || HasOffer(peerId, nowMs)) return false;
        // Example: nowMs 1000 gives an expiry of 31000. HasOffer stays true up to and including
        // 31000.
        _offers[peerId] = nowMs + (long)OfferTimeout.TotalMilliseconds;
        return true;
    }

    /// <summary>Seizure = offer → accept: succeeds only while an unexpired outstanding
    /// offer exists, never interrupts an existing presenter, and grants sole
    /// presenter authority (all outstanding offers clear).</summary>
    public bool TryAccept(string peerId, long nowMs)
    {
        // The check happens before the removal, so even a refused or late accept uses up the
        // peer's offer and cannot be retried with it.
        var wasOffered = HasOffer(peerId, nowMs);
        _offers.Remove(peerId);
        if (!wasOffered || Presenter is not null) return false;
        Presenter = peerId;
        // Clearing the other offers means none of them can be accepted after End() frees the seat.
        _offers.Clear();
        return true;
    }

    /// <summary>Discards a single outstanding offer without touching anyone else's.</summary>
    public void Decline(string peerId) => _offers.Remove(peerId);

    /// <summary>Speaker Mute is presenter-only: true when the attendee pressing it
    /// currently holds presenter authority and targets someone other than themselves;
    /// false while the seat is free.</summary>
    public bool MayMuteForAll(string senderId, string targetId) =>
        Presenter is not null && Presenter == senderId && targetId != senderId;

    /// <summary>Releases presenter authority. Returns the former presenter id for
    /// bookkeeping (e.g. revoking per-session grants), or null when nobody was
    /// presenter.</summary>
    public string? End()
    {
        var former = Presenter;
        Presenter = null;
        return former;
    }

    /// <summary>A peer dropped from the room (transport dead or timed out): drops their
    /// offer, and releases presenter authority when it was theirs. Returns true when
    /// authority was released because the leaver was the presenter.</summary>
    public bool PeerLeft(string peerId)
    {
        _offers.Remove(peerId);
        if (Presenter != peerId) return false;
        Presenter = null;
        return true;
    }

    /// <summary>Drops offers older than the timeout; returns the peers whose offer lapsed
    /// (test/caller hook to decline on their behalf).</summary>
    public List<string> ExpireOffers(long nowMs)
    {
        // Uses strictly greater-than, the opposite of HasOffer's inclusive bound, so an offer is
        // never both live and expired at the same instant.
        var expired = _offers.Where(o => nowMs > o.Value).Select(o => o.Key).ToList();
        foreach (var p in expired) _offers.Remove(p);
        return expired;
    }

}
