using System.IO;
using System.Text;

namespace BelneTor.Core.Security;

/// <summary>
/// Simple file-based audit logger. Writes to LocalAppData/BelneTor/logs/audit_YYYY-MM-DD.log.
/// </summary>
public sealed class AuditLogger
{
    /// <summary>
    /// Each sanitized field is cut to 64 characters. Only LogUnauthorizedPeer's fields pass through
    /// SanitizeField.
    /// </summary>
    private const int MaxFieldLength = 64;

    private static readonly string DefaultLogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelneTor", "logs");

    private readonly string _logDir;
    private readonly object _lock = new();

    public AuditLogger() : this(DefaultLogDir) { }

    public AuditLogger(string logDirectory)
    {
        // Checked here, at construction, because Append swallows every exception later.
        ArgumentException.ThrowIfNullOrWhiteSpace(logDirectory);
        _logDir = logDirectory;
    }

    /// <summary>Logs a connection attempt.</summary>
    public void LogConnectionAttempt(string sourceDeviceId, bool accepted, string? reason = null)
    {
        // Fields in this method are written as given, without SanitizeField.
        Append(FormatEntry("CONNECTION", $"source={sourceDeviceId} accepted={accepted}" +
            (reason != null ? $" reason={reason}" : "")));
    }

    /// <summary>Logs a rate limit block.</summary>
    public void LogRateLimitBlock(string sourceDeviceId)
    {
        Append(FormatEntry("RATE_LIMIT", $"source={sourceDeviceId} action=blocked"));
    }

    /// <summary>Logs an authentication failure.</summary>
    public void LogAuthFailure(string sourceDeviceId, string method)
    {
        Append(FormatEntry("AUTH_FAIL", $"source={sourceDeviceId} method={method}"));
    }

    /// <summary>Logs a rejected transport-layer peer (self / own mirror /
    /// transport-device mismatch) — the TCP flood guard.</summary>
    public void LogUnauthorizedPeer(string remoteAddress, string claimedDeviceId, string reason)
    {
        // A transport peer hits this *before* identity/rate-limit, so unauthenticated
        // text flows into the log. Replace anything outside a safe set (log injection)
        // and bound the length.
        Append(FormatEntry("UNAUTHORIZED",
            $"source={SanitizeField(remoteAddress)} claimed_device={SanitizeField(claimedDeviceId)} " +
            $"reason={SanitizeField(reason)} action=rejected"));
    }

    private static string SanitizeField(string? value)
    {
        // Null or empty becomes "-", so each key=value pair still has a value.
        if (string.IsNullOrEmpty(value))
            return "-";
        var sb = new StringBuilder(Math.Min(value.Length, MaxFieldLength));
        foreach (var ch in value)
        {
            if (sb.Length >= MaxFieldLength) break;
            // Anything outside ASCII letters, digits and - . : _ becomes '?'. That includes
            // spaces, '=' and line breaks, so a field cannot fake another key or start a new line.
            // Example: "a b\nc" becomes "a?b?c".
            sb.Append(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or ':' or '_' ? ch : '?');
        }
        return sb.ToString();
    }

    /// <summary>Logs a session event (start, stop, mirror).</summary>
    public void LogSessionEvent(string sessionType, string deviceId, string action)
    {
        Append(FormatEntry("SESSION", $"type={sessionType} device={deviceId} action={action}"));
    }

    private static string FormatEntry(string category, string message)
    {
        return $"{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ} [{category}] {message}";
    }

    private void Append(string entry)
    {
        try
        {
            Directory.CreateDirectory(_logDir);
            // The file name uses the UTC date at the moment of writing, so entries start a new
            // file at UTC midnight.
            var fileName = $"audit_{DateTime.UtcNow:yyyy-MM-dd}.log";
            var path = Path.Combine(_logDir, fileName);
            // The lock belongs to this instance, so two instances writing to the same directory do
            // not wait for each other.
            lock (_lock)
            {
                File.AppendAllText(path, entry + Environment.NewLine);
            }
        }
        catch
        {
            // Logging should never crash the app.
        }
    }
}
