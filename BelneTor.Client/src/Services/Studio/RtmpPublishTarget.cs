using System.Globalization;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// Where <see cref="RtmpKeyRelay"/> forwards a publish: the upstream endpoint and the values the
/// connect and publish commands carry there.
/// </summary>
public sealed record RtmpPublishTarget(string Host, int Port, bool UseTls, string App, string TcUrl, string PlayPath)
{
    /// <summary>
    /// Splits an rtmp:// or rtmps:// server address and a stream key. Without a key the address's
    /// last path segment is the stream name (rtmp://host/live/name). The address's query stays
    /// with the play path, as <see cref="StreamTargets.BuildPublishUrl"/> places it.
    /// </summary>
    public static RtmpPublishTarget Parse(string server, string? key)
    {
        var uri = new Uri(server.Trim());
        var useTls = uri.Scheme == "rtmps";
        var port = uri.IsDefaultPort || uri.Port <= 0 ? (useTls ? 443 : 1935) : uri.Port;
        var path = uri.AbsolutePath.Trim('/');
        var query = uri.Query;
        string playPath;
        if (!string.IsNullOrEmpty(key))
        {
            playPath = key + query;
        }
        else
        {
            var slash = path.LastIndexOf('/');
            playPath = (slash >= 0 ? path[(slash + 1)..] : "") + query;
            path = slash >= 0 ? path[..slash] : path;
        }
        var portText = uri.IsDefaultPort ? "" : ":" + port.ToString(CultureInfo.InvariantCulture);
        return new RtmpPublishTarget(uri.Host, port, useTls, path, $"{uri.Scheme}://{uri.Host}{portText}/{path}", playPath);
    }
}
