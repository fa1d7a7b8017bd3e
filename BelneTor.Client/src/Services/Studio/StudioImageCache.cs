namespace BelneTor.Client.Services.Studio;

/// <summary>
/// Decoded image sources by path; a file changed on disk (new write time or size) is decoded
/// again. Used by the engine's render thread only.
/// </summary>
public sealed class StudioImageCache
{
    private readonly Func<string, StudioBitmap?> _decoder;
    private readonly Dictionary<string, (DateTime Stamp, long Length, StudioBitmap? Bitmap)> _entries = new(StringComparer.Ordinal);

    public StudioImageCache(Func<string, StudioBitmap?> decoder) => _decoder = decoder;

    /// <summary>Local, rooted file paths only: network shares and URLs are refused.</summary>
    public static bool IsLocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)) return false;
        return !Uri.TryCreate(path, UriKind.Absolute, out var uri) || uri.IsFile && !uri.IsUnc;
    }

    /// <summary>The bitmap for a path, or null when the file is missing or not a picture.</summary>
    public StudioBitmap? Get(string path)
    {
        var info = new FileInfo(path);
        if (!IsLocalPath(path) || !info.Exists) return null;
        if (_entries.TryGetValue(path, out var entry) && entry.Stamp == info.LastWriteTimeUtc && entry.Length == info.Length)
            return entry.Bitmap;
        var bitmap = _decoder(path);
        _entries[path] = (info.LastWriteTimeUtc, info.Length, bitmap);
        return bitmap;
    }

    /// <summary>Forgets every path the current scenes no longer use.</summary>
    public void Retain(IEnumerable<string> paths)
    {
        var keep = paths.ToHashSet(StringComparer.Ordinal);
        foreach (var path in _entries.Keys.Where(p => !keep.Contains(p)).ToList()) _entries.Remove(path);
    }
}
