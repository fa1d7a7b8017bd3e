namespace BelneTor.Core.Updates;

/// <summary>
/// Thrown by DownloadAsync when the response, size or hash disagrees with the offer.
/// </summary>
public sealed class UpdateRejectedException : Exception
{
    public UpdateRejectedException(string message)
        : base(message)
    {
    }
}
