using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace BelneTor.Client.Services;

/// <summary>
/// One running copy per user. The owner holds an exclusive lock on a file in the user's application data;
/// a later copy fails to take it, tells the owner through a per-user local pipe to come to the front, and gets null.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly FileStream _lock;
    private readonly NamedPipeServerStream _pipe;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(FileStream lockFile, NamedPipeServerStream pipe)
    {
        _lock = lockFile;
        _pipe = pipe;
    }

    /// <summary>The guard for the first copy; null for a second one, after it has signalled the first.</summary>
    public static SingleInstance? TryAcquire(string name)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneTor");
        Directory.CreateDirectory(directory);
        var lockPath = Path.Combine(directory, name + ".lock");
        // The pipe namespace is shared by all users of the machine, so the name carries this user's folder.
        var pipeName = name + "-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(lockPath)))[..16];

        FileStream lockFile;
        try
        {
            lockFile = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            SignalOwner(pipeName);
            return null;
        }

        try
        {
            // Made now, so a second start that comes before ListenForActivation waits in the pipe's queue.
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            return new SingleInstance(lockFile, pipe);
        }
        catch
        {
            lockFile.Dispose();
            throw;
        }
    }

    private static void SignalOwner(string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(2000);
            client.WriteByte(1);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The owner is starting or closing; this copy exits all the same.
        }
    }

    /// <summary>Calls <paramref name="onActivated"/> on a background thread each time another copy starts.</summary>
    public void ListenForActivation(Action onActivated) => _ = ListenAsync(onActivated, _stop.Token);

    private async Task ListenAsync(Action onActivated, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await _pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // The byte itself carries nothing; a copy that closes early counts the same.
                try { await _pipe.ReadAsync(new byte[1], ct).ConfigureAwait(false); }
                catch (IOException) { }
                _pipe.Disconnect();
                onActivated();
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException)
        {
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _pipe.Dispose();
        _lock.Dispose();
    }
}
