/*
 * Holds the streaming platform presets and the helpers that turn a chosen server and stream key
 * into a publish URL and an encoder argument list. ResolveServer falls back to a platform's first
 * preset when no server is configured, TryValidateServer accepts only absolute rtmp or rtmps URLs
 * with a host, and BuildPublishUrl inserts the key as a path segment. Redact and
 * DescribeCustomServer keep the key out of text meant for display, and the resolution helpers map
 * a chosen height and aspect to output dimensions. All members are static and share only read-only
 * tables.
 */
using System.Globalization;

namespace BelneTor.Client.Services.Studio;

public sealed record StreamServerChoice(string Url, string Label);

public sealed record StreamPlatformInfo(string Id, string Label, IReadOnlyList<StreamServerChoice> Servers, int MaxVideoKbps, string Guidance);

public static class StreamTargets
{
    /// <summary>
    /// Longest server URL TryValidateServer accepts, counted after trimming.
    /// </summary>
    public const int MaxUrlLength = 512;

    /// <summary>
    /// The last two entries have no server presets, so ResolveServer returns an empty string for
    /// them unless a server is configured; the custom entry also carries 0 as its bitrate figure.
    /// </summary>
    public static readonly IReadOnlyList<StreamPlatformInfo> Platforms =
    [
        new(
            "twitch",
            "Twitch",
            [new StreamServerChoice("rtmp://live.twitch.tv/app", "Otomatik (en yakın sunucu)")],
            6000,
            "Twitch: H.264, CBR, en fazla 6000 Kbps, anahtar kare aralığı 2 sn, AAC 160 Kbps önerilir."),
        new(
            "youtube",
            "YouTube",
            [
                new StreamServerChoice("rtmps://a.rtmps.youtube.com:443/live2", "Birincil (RTMPS, önerilen)"),
                new StreamServerChoice("rtmp://a.rtmp.youtube.com/live2", "Birincil (RTMP)")
            ],
            12000,
            "YouTube: 1080p60 için 4500–9000 Kbps (1440p60 için 9000–18000), anahtar kare 2 sn, CBR önerilir."),
        new(
            "kick",
            "Kick",
            [],
            8000,
            "Kick: Sunucu adresini Kick > Creator Dashboard > Stream URL'den kopyalayın (hesabınıza özeldir). 1080p60, en fazla 8000 Kbps."),
        new(
            "custom",
            "Özel RTMP(S)",
            [],
            0,
            "Özel sunucu: rtmp:// veya rtmps:// adresini ve gerekiyorsa yayın anahtarını girin. Mümkünse RTMPS kullanın.")
    ];

    public static StreamPlatformInfo GetPlatform(string id)
        => Platforms.FirstOrDefault(p => p.Id == id) ?? Platforms[0];

    public static string ResolveServer(string platformId, string configuredServer)
    {
        // A null or blank configured server counts as none; for example an empty value with the
        // second platform yields its RTMPS preset URL.
        var server = (configuredServer ?? "").Trim();
        if (server.Length > 0) return server;
        var platform = GetPlatform(platformId);
        return platform.Servers.Count > 0 ? platform.Servers[0].Url : "";
    }

    /// Is the URL one of the platform's built-in presets?
    public static bool IsPreset(string platformId, string url)
    {
        var u = (url ?? "").Trim();
        // Unlike GetPlatform there is no fallback, so an unknown id returns false; the URL is
        // trimmed but compared case-sensitively.
        var platform = Platforms.FirstOrDefault(p => p.Id == platformId);
        return platform != null && platform.Servers.Any(s => s.Url == u);
    }

    /// Safe one-line summary of an arbitrary ingest URL for the UI: scheme, host
    /// and an optional port — never the stream key, never the full URL verbatim,
    /// because ingest URLs are secret-bearing once combined with the key.
    public static string DescribeCustomServer(string url)
    {
        // Unparseable or host-less input gets a fixed generic label instead of echoing any of it.
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            return "özel adres";
        // A non-default port is shown, and any path or query collapses to a single ellipsis
        // segment, so a key embedded in either never appears.
        var port = uri.IsDefaultPort ? "" : ":" + uri.Port.ToString(CultureInfo.InvariantCulture);
        var path = uri.AbsolutePath.Trim('/').Length > 0 || uri.Query.Length > 0 ? "/…" : "";
        return $"{uri.Scheme}://{uri.Host}{port}{path}";
    }

    public static bool TryValidateServer(string url, out string error)
    {
        error = "";
        // Trimming happens first, so surrounding spaces pass but any inner whitespace or control
        // character fails the next check.
        url = (url ?? "").Trim();
        if (url.Length == 0)
        {
            error = "Sunucu adresi girilmedi";
            return false;
        }

        if (url.Length > MaxUrlLength || url.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            error = "Sunucu adresi geçersiz karakter içeriyor";
            return false;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != "rtmp" && uri.Scheme != "rtmps") ||
            string.IsNullOrEmpty(uri.Host))
        {
            error = "Sunucu adresi rtmp:// veya rtmps:// ile başlamalı";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Inserts the key as the last path segment before any query string: a server ending in /live2/
    /// with key abc and query ?x=1 becomes …/live2/abc?x=1. An empty key returns the trimmed server
    /// unchanged.
    /// </summary>
    public static string BuildPublishUrl(string server, string key)
    {
        server = server.Trim();
        if (string.IsNullOrEmpty(key))
            return server;

        var query = server.IndexOf('?');
        var baseUrl = query >= 0 ? server[..query] : server;
        var queryString = query >= 0 ? server[query..] : "";
        return baseUrl.TrimEnd('/') + "/" + key + queryString;
    }

    public static string Redact(string text, string secret)
    {
        if (string.IsNullOrEmpty(text)) return "";
        if (string.IsNullOrEmpty(secret)) return text;
        // The secret is replaced exactly, then its percent-encoded form is replaced ignoring case,
        // since escaped hex digits may appear in either case.
        var redacted = text.Replace(secret, "••••", StringComparison.Ordinal);
        var escaped = Uri.EscapeDataString(secret);
        if (escaped != secret)
            redacted = redacted.Replace(escaped, "••••", StringComparison.OrdinalIgnoreCase);
        return redacted;
    }

    /// <summary>
    /// Landscape width and height pairs; ResolveResolution matches only on the height column.
    /// </summary>
    public static readonly IReadOnlyList<(int Width, int Height)> Resolutions =
    [
        (1280, 720),
        (1600, 900),
        (1920, 1080),
        (2560, 1440),
        (3840, 2160)
    ];

    public static readonly IReadOnlyList<string> Aspects = ["16:9", "9:16", "1:1"];

    public static IReadOnlyList<string> BuildStreamVideoArgs(string encoder, int kbps, int fps, string x264Preset)
    {
        // The bitrate is clamped to 500–50000 kbps and used as target, maximum and buffer size for
        // constant bitrate; the keyframe interval is two seconds of frames, 60 at 30 fps.
        var bitrate = $"{Math.Clamp(kbps, 500, 50000)}k";
        var gop = (fps * 2).ToString(CultureInfo.InvariantCulture);
        // Only this exact encoder name gets the hardware argument set; any other value falls
        // through to libx264.
        if (encoder == "h264_nvenc")
        {
            return
            [
                "-c:v", "h264_nvenc", "-preset", "p4", "-tune", "hq", "-profile:v", "high",
                "-rc", "cbr", "-b:v", bitrate, "-maxrate", bitrate, "-bufsize", bitrate,
                "-g", gop, "-bf", "2", "-no-scenecut", "1", "-forced-idr", "1"
            ];
        }

        // Any preset outside this list, including null, is replaced by veryfast.
        var preset = x264Preset is "ultrafast" or "superfast" or "veryfast" or "faster" or "fast" or "medium"
            ? x264Preset
            : "veryfast";
        return
        [
            "-c:v", "libx264", "-preset", preset, "-profile:v", "high",
            "-b:v", bitrate, "-minrate", bitrate, "-maxrate", bitrate, "-bufsize", bitrate,
            "-x264-params", "nal-hrd=cbr:force-cfr=1",
            "-g", gop, "-keyint_min", gop, "-sc_threshold", "0", "-bf", "2"
        ];
    }

    /// <summary>
    /// Every value except the portrait and square ones, null included, becomes 16:9.
    /// </summary>
    public static string NormalizeAspect(string aspect)
        => aspect is "9:16" or "1:1" ? aspect : "16:9";

    /// <summary>
    /// An unmatched height falls back to 1920x1080; portrait swaps the sides and square uses the
    /// short side twice, so height 720 gives 720x1280 for 9:16 and 720x720 for 1:1.
    /// </summary>
    public static (int Width, int Height) ResolveResolution(int height, string aspect = "16:9")
    {
        var longSide = 1920;
        var shortSide = 1080;
        foreach (var res in Resolutions)
        {
            if (res.Height == height)
            {
                longSide = res.Width;
                shortSide = res.Height;
                break;
            }
        }

        return NormalizeAspect(aspect) switch
        {
            "9:16" => (shortSide, longSide),
            "1:1" => (shortSide, shortSide),
            _ => (longSide, shortSide)
        };
    }
}
