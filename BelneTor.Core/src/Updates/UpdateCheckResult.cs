namespace BelneTor.Core.Updates;

/// <summary>
/// Only Available carries an Offer, RetryLater a RetryAfter, and Unavailable a Reason.
/// </summary>
public enum UpdateCheckKind
{
    UpToDate = 0,
    Available = 1,
    RetryLater = 2,
    Unavailable = 3,
}

public sealed record UpdateCheckResult(
    UpdateCheckKind Kind,
    UpdateOffer? Offer = null,
    TimeSpan? RetryAfter = null,
    string? Reason = null);
