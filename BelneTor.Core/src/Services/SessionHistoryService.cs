using System.IO;
using System.Text.Json;
using BelneTor.Core.Models;

namespace BelneTor.Core.Services;

/// <summary>
/// Persists recent session history entries across restarts.
/// </summary>
public sealed class SessionHistoryService
{
    /// <summary>
    /// The cap is applied both when adding and when loading. Entries beyond it are dropped.
    /// </summary>
    private const int MaxEntries = 50;
    private static readonly string StorageDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneTor");
    private static readonly string FilePath = Path.Combine(StorageDir, "session_history.json");

    private readonly List<SessionHistoryEntry> _entries = new();
    private readonly object _lock = new();
    private readonly object _saveLock = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public SessionHistoryService()
    {
        // Load never throws. A missing, unreadable or malformed file leaves the history empty.
        Load();
    }

    /// <summary>
    /// Adds a new session entry.
    /// </summary>
    public SessionHistoryEntry AddEntry(string deviceId, SessionDirection direction, string? deviceName = null)
    {
        var entry = new SessionHistoryEntry
        {
            DeviceId = deviceId,
            DeviceName = deviceName,
            StartedAtUtc = DateTime.UtcNow,
            Direction = direction,
            Result = SessionResult.Active
        };

        lock (_lock)
        {
            // Newest entries go at index 0, so trimming from index MaxEntries drops the oldest.
            // Example: 51 entries gives RemoveRange(50, 1).
            _entries.Insert(0, entry);
            if (_entries.Count > MaxEntries)
                _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
        }

        // Save snapshots the list under the lock and writes the file outside it.
        Save();
        return entry;
    }

    /// <summary>
    /// Completes an active entry for the given device.
    /// </summary>
    public void CompleteEntry(string deviceId, SessionResult result)
    {
        lock (_lock)
        {
            // Only the newest Active entry for the device is completed, because the list is
            // newest-first. Older Active entries for the same device stay Active.
            var entry = _entries.FirstOrDefault(e => e.DeviceId == deviceId && e.Result == SessionResult.Active);
            if (entry == null) return;
            entry.EndedAtUtc = DateTime.UtcNow;
            entry.Result = result;
        }
        Save();
    }

    /// <summary>
    /// Returns all stored entries (most recent first).
    /// </summary>
    public IReadOnlyList<SessionHistoryEntry> GetAll()
    {
        lock (_lock)
        {
            // Returns a copy, so callers can enumerate it without holding the lock.
            return _entries.ToList();
        }
    }

    /// <summary>
    /// Removes all stored entries.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
        }
        Save();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return;

            var json = File.ReadAllText(FilePath);
            var entries = JsonSerializer.Deserialize<List<SessionHistoryEntry>>(json, JsonOptions);
            if (entries != null)
            {
                lock (_lock)
                {
                    _entries.Clear();
                    // Take keeps the leading entries. For a file written by Save those are the
                    // newest ones.
                    _entries.AddRange(entries.Take(MaxEntries));
                }
            }
        }
        catch
        {
            // Ignore load errors — app should still work with empty history.
        }
    }

    private void Save()
    {
        // One save at a time, so a later snapshot is never overwritten by an earlier one.
        lock (_saveLock)
        try
        {
            Directory.CreateDirectory(StorageDir);
            List<SessionHistoryEntry> snapshot;
            lock (_lock)
            {
                snapshot = _entries.ToList();
            }

            var json = JsonSerializer.Serialize(snapshot, JsonOptions);
            File.WriteAllText(FilePath, json);
        }
        catch
        {
            // Ignore save errors — non-critical.
        }
    }
}
