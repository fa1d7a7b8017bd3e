/*
 * Keeps a small platform-id to URL map in a DPAPI-protected JSON file, loaded lazily on first use
 * and then cached. Every access goes through _lock. Set and Remove build a new dictionary, persist
 * it, and only then swap it into the cache, so a failed write leaves the cached map as it was. Off
 * Windows the map is always empty and Set is refused.
 */
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelneTor.Core.Security;

/// <summary>Per-platform streaming-server addresses, user-scoped and encrypted like StreamKeyStore. A small map
/// keyed by platform id (e.g. "youtube"), kept in a separate file from the key so switching platform never
/// loses either.</summary>
public sealed class StreamServerStore
{
    public const int MaxEntries = 16;
    public const int MaxUrlLength = 512;
    private const int MaxFileBytes = 64 * 1024;
    private readonly string _path;
    private readonly object _lock = new();
    /// <summary>
    /// Null until first access; Entries fills it from disk once and later calls reuse it, so
    /// changes other processes make to the file are not seen.
    /// </summary>
    private Dictionary<string, string>? _entries;

    public StreamServerStore(string? path = null) => _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneTor", "stream-servers.dat");

    public static bool IsSupported => OperatingSystem.IsWindows();

    public string? Get(string platformId)
    {
        // The id is not validated here; an unknown id simply returns null.
        lock (_lock) return Entries().TryGetValue(platformId, out var url) ? url : null;
    }

    public bool Set(string platformId, string url)
    {
        if (!OperatingSystem.IsWindows() || !IsValidPlatformId(platformId) || !IsValidUrl(url)) return false;
        lock (_lock)
        {
            // Example: with 16 entries, setting a new id makes 17 and fails, while replacing an
            // existing id's URL keeps 16 and succeeds.
            var next = new Dictionary<string, string>(Entries(), StringComparer.Ordinal) { [platformId] = url };
            if (next.Count > MaxEntries || !Persist(next)) return false;
            _entries = next;
            return true;
        }
    }

    public bool Remove(string platformId)
    {
        lock (_lock)
        {
            var current = Entries();
            // Removing an absent id is a successful no-op and touches no file.
            if (!current.ContainsKey(platformId)) return true;
            var next = new Dictionary<string, string>(current, StringComparer.Ordinal);
            next.Remove(platformId);
            // An empty map is represented by the file's absence; a file that could not be deleted
            // fails the removal.
            if (next.Count == 0) { ProtectedFile.TryDelete(_path); if (File.Exists(_path)) return false; }
            else if (!OperatingSystem.IsWindows() || !Persist(next)) return false;
            _entries = next;
            return true;
        }
    }

    /// <summary>Lowercase ASCII slug of letters, digits, '_' or '-', 1..32 chars.</summary>
    public static bool IsValidPlatformId(string? id) => id is { Length: > 0 and <= 32 } && id.All(static c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-');

    /// <summary>Printable, whitespace-free URL of at most MaxUrlLength chars.</summary>
    public static bool IsValidUrl(string? url) => url is { Length: > 0 and <= MaxUrlLength } && url.All(c => !char.IsWhiteSpace(c) && !char.IsControl(c));

    /// <summary>
    /// Read never returns null, so the cache is set on the first call even when the file is missing
    /// or unreadable.
    /// </summary>
    private Dictionary<string, string> Entries() => _entries ??= Read();

    private Dictionary<string, string> Read()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!OperatingSystem.IsWindows()) return map;
        var plain = ProtectedFile.Read(_path, Entropy, MaxFileBytes);
        if (plain is null) return map;
        try
        {
            var content = JsonSerializer.Deserialize<Dictionary<string, string>>(plain);
            // A JSON null document yields an empty map.
            foreach (var (id, url) in content ?? [])
            {
                // Entries beyond the sixteenth accepted one are dropped, and invalid pairs are
                // skipped instead of failing the whole load.
                if (map.Count == MaxEntries) break;
                if (IsValidPlatformId(id) && IsValidUrl(url)) map[id] = url;
            }
        }
        catch (JsonException) { }
        finally { CryptographicOperations.ZeroMemory(plain); }
        return map;
    }

    [SupportedOSPlatform("windows")]
    private bool Persist(Dictionary<string, string> entries)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(entries);
        try { return ProtectedFile.Write(_path, plain, Entropy); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("BelneTor.StreamServers.v1"));
}
