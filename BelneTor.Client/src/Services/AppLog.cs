/*
 * Queues log lines in a bounded in-memory channel and appends them from one background loop to a
 * daily file under local application data. Callers only enqueue a timestamped, sanitized line and
 * do not wait on disk. IO and permission errors are swallowed, so logging does not throw.
 */
using System.Text;
using System.Threading.Channels;

namespace BelneTor.Client.Services;

internal static class AppLog
{
    private const int MaxLineChars = 1000;
    private const long MaxFileBytes = 5L * 1024 * 1024;
    private const int RetentionDays = 14;

    private static readonly string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneTor", "logs");
    /// <summary>
    /// With 2000 lines waiting, the oldest is dropped to admit a new one, so TryWrite does not fail
    /// and the newest lines survive a stalled disk.
    /// </summary>
    private static readonly Channel<string> Queue = Channel.CreateBounded<string>(
        new BoundedChannelOptions(2000) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private static int _started;

    public static void Write(string message)
    {
        // Exchange returns 0 only to the first caller, so exactly one writer loop starts.
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _ = Task.Run(WriterLoopAsync);
        }
        Queue.Writer.TryWrite($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {Clean(message)}");
    }

    private static string Clean(string message)
    {
        var builder = new StringBuilder(Math.Min(message.Length, MaxLineChars));
        foreach (var c in message)
        {
            // The check runs before each append, so a 1000-character message is kept whole while a
            // 1001-character one becomes 1000 characters plus an ellipsis.
            if (builder.Length >= MaxLineChars) { builder.Append('…'); break; }
            builder.Append(char.IsControl(c) ? ' ' : c);
        }
        return builder.ToString();
    }

    private static async Task WriterLoopAsync()
    {
        try
        {
            Directory.CreateDirectory(LogDir);
            DeleteOldFiles();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var batch = new StringBuilder();
        while (await Queue.Reader.WaitToReadAsync().ConfigureAwait(false))
        {
            batch.Clear();
            while (Queue.Reader.TryRead(out var line))
            {
                batch.Append(line).Append(Environment.NewLine);
            }
            try
            {
                var path = Path.Combine(LogDir, $"app_{DateTime.Now:yyyy-MM-dd}.log");
                var info = new FileInfo(path);
                // Once the day's file reaches 5 MB, further batches for that day are discarded
                // rather than appended.
                if (info.Exists && info.Length >= MaxFileBytes)
                {
                    continue;
                }
                await File.AppendAllTextAsync(path, batch.ToString(), Encoding.UTF8).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static void DeleteOldFiles()
    {
        var cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var file in Directory.EnumerateFiles(LogDir, "app_*.log"))
        {
            if (File.GetLastWriteTime(file) < cutoff)
            {
                File.Delete(file);
            }
        }
    }
}
