/*
 * Keeps a local list of saved device IDs with aliases and timestamps, newest first, capped at
 * MaxDevices and mirrored to a JSON file in the user's local application data folder. The
 * constructor loads the file once. Each method that changes the list does so under _lock and then
 * calls Save, which rewrites the whole file. Reads take the same lock and return new lists, so
 * callers never iterate the live collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BelneTor.Core.Models;

namespace BelneTor.Core.Services;

/// <summary>
/// Saved Devices (Listeye Ekle) — local-only device pinning.
/// Device IDs are pinned locally without requiring a signal server connection at all.
///
/// 9-digit IDs, up to 100 saved devices, JSON persistence.
/// </summary>
public sealed class DeviceManagerService
{
    /// <summary>
    /// Applied both when loading, where extra entries are ignored, and after each insert, where the
    /// list is trimmed.
    /// </summary>
    private const int MaxDevices = 100;
    private readonly List<SavedDevice> _devices = new();
    /// <summary>
    /// Guards _devices. Save takes this lock again while it is already held by the methods that
    /// change the list, which works because a Monitor lock can be re-entered by the thread that
    /// holds it.
    /// </summary>
    private readonly object _lock = new();
    
    private static readonly string StorageDir = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), 
        "BelneTor");
        
    private static readonly string FilePath = Path.Combine(StorageDir, "saved_devices.json");

    /// <summary>
    /// Load and Save share these options, so existing files store keys such as deviceId and alias.
    /// Changing the naming policy would stop the properties in those files from matching.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public DeviceManagerService()
    {
        Load();
    }

    /// <summary>Add a device by ID with optional alias. Returns the saved device.</summary>
    public SavedDevice? AddDevice(string deviceId, string alias)
    {
        // Normalises the input, so "123 456-789" becomes "123456789". Anything that is not then
        // digits only and exactly DeviceId.Length long returns null.
        var cleanId = deviceId.Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();
        if (cleanId.Length != DeviceId.Length || !cleanId.All(char.IsDigit)) return null;

        lock (_lock)
        {
            // A duplicate also returns null, so null covers both an invalid ID and one that is
            // already saved.
            if (_devices.Any(d => d.DeviceId == cleanId)) return null;

            var device = new SavedDevice
            {
                DeviceId = cleanId,
                Alias = alias.Trim(),
                AddedAtUtc = DateTime.UtcNow,
            };
            // Inserting at the front keeps the newest first. At 100 entries, one more makes 101,
            // and RemoveRange drops the single entry at the end.
            _devices.Insert(0, device);
            if (_devices.Count > MaxDevices) _devices.RemoveRange(MaxDevices, _devices.Count - MaxDevices);
            
            // Save swallows its errors, so the device is returned and kept in memory even if the
            // file could not be written.
            Save();
            return device;
        }
    }

    public bool RemoveDevice(string deviceId)
    {
        lock (_lock)
        {
            // This is an exact match on the stored normalised ID, so an ID containing spaces or
            // dashes removes nothing and returns false.
            if (_devices.RemoveAll(d => d.DeviceId == deviceId) > 0) { Save(); return true; }
        }
        return false;
    }

    public bool RenameDevice(string deviceId, string newAlias)
    {
        lock (_lock)
        {
            var d = _devices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (d == null) return false;
            d.Alias = newAlias.Trim();
            Save();
            return true;
        }
    }

    public void UpdateLastConnected(string deviceId)
    {
        lock (_lock)
        {
            var d = _devices.FirstOrDefault(d => d.DeviceId == deviceId);
            if (d == null) return;
            d.LastConnectedUtc = DateTime.UtcNow;
            Save();
        }
    }

    public SavedDevice? FindDevice(string deviceId)
    {
        lock (_lock) return _devices.FirstOrDefault(d => d.DeviceId == deviceId);
    }

    public IReadOnlyList<SavedDevice> GetAll()
    {
        lock (_lock) return _devices.ToList();
    }

    /// <summary>Search devices by alias or ID substring (case-insensitive).</summary>
    public IReadOnlyList<SavedDevice> Search(string query)
    {
        // A null or blank query returns every device, the same as GetAll.
        if (string.IsNullOrWhiteSpace(query)) return GetAll();
        var q = query.Trim().ToUpperInvariant();
        lock (_lock)
        {
            // A device matches when the query appears anywhere in its ID or alias, ignoring case,
            // so the earlier upper-casing does not change the result.
            return _devices.Where(d => 
                d.DeviceId.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                d.Alias.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    // ── Persistence ──

    private void Load()
    {
        try
        {
            // Load runs only from the constructor, so _devices is still empty here. A missing
            // file, a read error or bad JSON all leave it empty, and the next Save then overwrites
            // the file.
            if (!File.Exists(FilePath)) return;
            var json = File.ReadAllText(FilePath);
            var list = JsonSerializer.Deserialize<List<SavedDevice>>(json, JsonOptions);
            if (list != null)
            {
                lock (_lock)
                {
                    _devices.Clear();
                    _devices.AddRange(list.Take(MaxDevices));
                }
            }
        }
        catch { /* best effort */ }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(StorageDir);
            List<SavedDevice> snapshot;
            // The copy is taken under the lock so that serialization works on a list that cannot
            // change mid-write.
            lock (_lock) snapshot = [.. _devices];
            var json = JsonSerializer.Serialize(snapshot, JsonOptions);
            // Written aside and moved over the file, so an interrupted write leaves the last list whole.
            File.WriteAllText(FilePath + ".tmp", json);
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }
        catch { /* best effort */ }
    }
}
