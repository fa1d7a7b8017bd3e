using System.IO;

namespace BelneTor.Core.Updates;

/// <summary>
/// A file that is on disk, is exactly the size the server named, and whose
/// SHA-256 is the one the signed answer carried. The original is kept open
/// with a read share, so between verification and launch nothing else can
/// open it for writing.
/// </summary>
public sealed class VerifiedUpdate : IDisposable
{
    /// <summary>
    /// Owned from construction on; disposing this instance releases it.
    /// </summary>
    private FileStream readLock;

    public VerifiedUpdate(string path, FileStream readLock, UpdateOffer offer)
    {
        this.readLock = readLock;
        Path = path;
        Offer = offer;
    }

    /// <summary>The installer itself - the file that gets executed.</summary>
    public string Path { get; }

    public UpdateOffer Offer { get; }

    /// <summary>
    /// Once this is disposed the read share is gone, and the file at Path can be written or
    /// replaced again.
    /// </summary>
    public void Dispose() => readLock.Dispose();
}
