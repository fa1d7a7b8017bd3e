using System.IO;
using System.Security.Cryptography;

namespace BelneTor.Core;

/// <summary>The nine-digit device id, and the local copy this installation keeps.</summary>
public static class DeviceId
{
    public const int Length = 9;

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelneTor", "device.id");

    public static bool IsValid(string? id) =>
        id is { Length: Length } && id.All(char.IsAsciiDigit);

    /// <summary>A random id; the first digit is never zero, so the id keeps nine digits as a number.</summary>
    public static string Generate() =>
        RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The saved id, or null when none is saved or the file is unreadable.</summary>
    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var id = File.ReadAllText(FilePath).Trim();
            return IsValid(id) ? id : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <exception cref="IOException">The file could not be written.</exception>
    /// <exception cref="UnauthorizedAccessException">The folder is not writable.</exception>
    public static void Save(string id)
    {
        if (!IsValid(id)) throw new ArgumentException("Geçersiz cihaz kimliği", nameof(id));
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, id);
    }

    /// <summary>The saved id, or a new one that is saved for the next start.</summary>
    public static string LoadOrCreate()
    {
        var id = Load();
        if (id is not null) return id;
        id = Generate();
        try { Save(id); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return id;
    }
}
