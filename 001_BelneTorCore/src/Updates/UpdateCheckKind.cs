namespace BelneTor.Core.Updates;

/// <summary>
/// Values are implicit from 0, so UpToDate is the default value; add new kinds at the end.
/// </summary>
public enum UpdateCheckKind
{
    UpToDate,
    Available,
    RetryLater,
    Ignored
}
