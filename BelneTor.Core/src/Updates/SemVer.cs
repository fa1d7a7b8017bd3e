using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace BelneTor.Core.Updates;

/// <summary>
/// A SemVer 2.0 version, MAJOR.MINOR.PATCH[-pre][+build], ordered by precedence: a pre-release
/// sorts below its release, and build metadata plays no part.
/// </summary>
public sealed class SemVer : IComparable<SemVer>
{
    private SemVer(int major, int minor, int patch, string[] preRelease, string text)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        _preRelease = preRelease;
        Text = text;
    }

    private readonly string[] _preRelease;

    private int Major { get; }
    private int Minor { get; }
    private int Patch { get; }

    /// <summary>The canonical text, build metadata left out; it goes into URLs and file names.</summary>
    public string Text { get; }

    public bool IsPreRelease => _preRelease.Length > 0;

    public static bool TryParse(string? text, [NotNullWhen(true)] out SemVer? version)
    {
        version = null;
        if (string.IsNullOrEmpty(text)) return false;

        // Build metadata is cut off first because it may itself contain '-'. For "1.0.0+b-2",
        // searching for the dash first would split at the dash inside the metadata.
        var plus = text.IndexOf('+');
        if (plus >= 0)
        {
            if (!Identifiers(text[(plus + 1)..], numericRule: false, out _)) return false;
            text = text[..plus];
        }

        string[] pre = [];
        // Only the first '-' splits. Later ones stay inside identifiers, so "1.0.0-rc-1" has the
        // single identifier "rc-1".
        var dash = text.IndexOf('-');
        if (dash >= 0)
        {
            if (!Identifiers(text[(dash + 1)..], numericRule: true, out pre)) return false;
        }

        var core = (dash >= 0 ? text[..dash] : text).Split('.');
        if (core.Length != 3
            || !Number(core[0], out var major)
            || !Number(core[1], out var minor)
            || !Number(core[2], out var patch))
            return false;

        version = new SemVer(major, minor, patch, pre, text);
        return true;
    }

    public bool IsNewerThan(SemVer other) => CompareTo(other) > 0;

    public int CompareTo(SemVer? other)
    {
        // Null ranks below every version.
        if (other is null) return 1;
        var c = Major.CompareTo(other.Major);
        if (c == 0) c = Minor.CompareTo(other.Minor);
        if (c == 0) c = Patch.CompareTo(other.Patch);
        if (c != 0) return c;

        // A release outranks any pre-release of the same version.
        if (_preRelease.Length == 0 || other._preRelease.Length == 0)
            return other._preRelease.Length.CompareTo(_preRelease.Length) switch { < 0 => -1, > 0 => 1, _ => 0 };

        for (var i = 0; i < Math.Min(_preRelease.Length, other._preRelease.Length); i++)
        {
            c = ComparePart(_preRelease[i], other._preRelease[i]);
            if (c != 0) return c;
        }
        // With all shared identifiers equal, more identifiers rank higher, so 1.0.0-alpha sorts
        // below 1.0.0-alpha.1.
        return _preRelease.Length.CompareTo(other._preRelease.Length);
    }

    public override string ToString() => Text;

    private static int ComparePart(string a, string b)
    {
        var aNum = ulong.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var x);
        var bNum = ulong.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out var y);
        // Numeric parts compare by value, so "2" sorts below "10", the reverse of ordinal order.
        if (aNum && bNum) return x.CompareTo(y);
        // Numeric identifiers always have lower precedence than alphanumeric ones.
        if (aNum) return -1;
        if (bNum) return 1;
        return string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// Rejects empty text, a leading zero such as "01", signs, and values above int.MaxValue.
    /// </summary>
    private static bool Number(string s, out int value)
    {
        value = 0;
        return s.Length > 0
            && (s.Length == 1 || s[0] != '0')
            && s.All(char.IsAsciiDigit)
            && int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    private static bool Identifiers(string s, bool numericRule, out string[] parts)
    {
        // Splitting an empty string gives one empty part, so a trailing "-" or "+" fails the check
        // below.
        parts = s.Split('.');
        foreach (var part in parts)
        {
            if (part.Length == 0 || !part.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-'))
                return false;
            // A numeric pre-release identifier has no leading zero.
            if (numericRule && part.Length > 1 && part[0] == '0' && part.All(char.IsAsciiDigit))
                return false;
        }
        return true;
    }
}
