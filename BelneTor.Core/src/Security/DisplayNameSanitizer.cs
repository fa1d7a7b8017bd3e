using System.Globalization;
using System.Text;

namespace BelneTor.Core.Security;

/// <summary>
/// Cleans a peer-provided display name: trims leading/trailing whitespace, collapses
/// internal runs, strips control / format / surrogate / private-use / unassigned
/// codepoints, caps at 32 chars.
/// </summary>
public static class DisplayNameSanitizer
{
    public const int MaxLength = 32;

    public static string Sanitize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        var sb = new StringBuilder(Math.Min(raw.Length, MaxLength));
        var lastWasWhite = false;

        foreach (var ch in raw)
        {
            // Works one UTF-16 unit at a time. Dropping surrogates removes every character outside
            // the BMP, such as emoji, entirely.
            var cat = char.GetUnicodeCategory(ch);
            // Control characters that are white space (tab, newline) fall through to the run rule below.
            if ((char.IsControl(ch) && !char.IsWhiteSpace(ch))
                || cat is UnicodeCategory.Format
                    or UnicodeCategory.Surrogate
                    or UnicodeCategory.PrivateUse
                    or UnicodeCategory.OtherNotAssigned)
            {
                continue;
            }

            if (char.IsWhiteSpace(ch))
            {
                // Leading whitespace is skipped. Each run of tabs, newlines or spaces becomes one
                // space.
                if (lastWasWhite || sb.Length == 0)
                    continue;
                sb.Append(' ');
                lastWasWhite = true;
            }
            else
            {
                sb.Append(ch);
                lastWasWhite = false;
            }

            // The trailing space counts toward the cap, so the final Trim can return fewer than 32
            // characters.
            if (sb.Length >= MaxLength)
                break;
        }

        return sb.ToString().Trim();
    }
}
