using System.Text.RegularExpressions;

namespace BelneTor.Client.Services;

/// <summary>One contiguous piece of a chat line: plain text, or a link (text doubles
/// as the link target).</summary>
public readonly record struct ChatSegment(string Text, Uri? Link);

/// <summary>
/// Chat lines come from the remote peer, so a link's target must survive a strict
/// parse and may only use http or https.
/// </summary>
public static class ChatLinks
{
    /// <summary>Longer candidates are never turned into links.</summary>
    public const int MaxUrlLength = 2048;

    /// <summary>NonBacktracking excludes both backreferences and lookaround; this
    /// pattern needs neither, and the engine guarantees linear matching.</summary>
    private static readonly Regex Candidate = new(
        @"(?:https?://|www\.)[^\s<>""'`]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    /// <summary>Plain and link segments in order; <c>Link</c> is null on plain runs.
    /// Concatenating <c>Text</c> reproduces the input exactly.</summary>
    public static IReadOnlyList<ChatSegment> Split(string text)
    {
        var segments = new List<ChatSegment>();
        var last = 0;
        foreach (Match m in Candidate.Matches(text))
        {
            var value = TrimTrailing(m.Value);
            // A rejected candidate stays inside the surrounding plain text.
            if (!TryCreateLink(value, out var link)) continue;
            if (m.Index > last)
                segments.Add(new ChatSegment(text[last..m.Index], null));
            segments.Add(new ChatSegment(value, link));
            last = m.Index + value.Length;
        }
        if (last < text.Length)
            segments.Add(new ChatSegment(text[last..], null));
        return segments;
    }

    /// <summary>Strict http/https with a dotted host.</summary>
    public static bool TryCreateLink(string candidate, out Uri? link)
    {
        link = null;
        if (candidate.Length > MaxUrlLength || candidate.Length == 0) return false;

        var absolute = candidate.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? "https://" + candidate
            : candidate;
        if (!Uri.TryCreate(absolute, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        if (string.IsNullOrEmpty(uri.Host) || !uri.Host.Contains('.')) return false;

        link = uri;
        return true;
    }

    // Sentence punctuation and an unbalanced closing bracket are prose, not URL.
    private static string TrimTrailing(string value)
    {
        var end = value.Length;
        while (end > 0)
        {
            var c = value[end - 1];
            if (c is '.' or ',' or ';' or ':' or '!' or '?') { end--; continue; }
            if (c is ')' or ']' or '}')
            {
                var open = c == ')' ? '(' : c == ']' ? '[' : '{';
                var span = value.AsSpan(0, end);
                if (span.Count(open) >= span.Count(c)) break;
                end--;
                continue;
            }
            break;
        }
        return value[..end];
    }
}
