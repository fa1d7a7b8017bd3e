namespace BelneTor.Core.Updates;

/// <summary>A signed, validated offer of a newer build.</summary>
public sealed record UpdateOffer(
    SemVer Version,
    string Channel,
    Uri Url,
    string Sha256,
    long Size,
    string Notes,
    bool Mandatory,
    DateTime PublishedAtUtc);
