using Xunit;
using BelneTor.Client.Services;
using BelneTor.Core.Protocol;

namespace BelneTor.Tests.Network;

/// <summary>File transfer and clipboard over a live direct link, wired as MainWindow wires them.</summary>
public sealed class SessionJobTests(LoopbackServer server) : IClassFixture<LoopbackServer>, IDisposable
{
    private readonly string _downloads = Directory.CreateTempSubdirectory("belnetor-dl").FullName;

    /// <summary>
    /// Captures the connection once so every handler and the Closed cleanup refer to the same link.
    /// Offers go to onOffer without being awaited, and with no onOffer they are dropped.
    /// </summary>
    private static void Wire(RemoteSession session, FileTransferService files, Func<IncomingFileOffer, Task>? onOffer = null)
    {
        var connection = session.Connection;
        session.FileTransferRequested += r => _ = onOffer?.Invoke(
            new IncomingFileOffer(connection, r.TransferId, r.FileName, r.FileSize, r.TotalChunks));
        session.FileTransferResponseReceived += r => files.HandleResponse(connection, r);
        session.FileTransferDataReceived += d => files.HandleData(connection, d);
        session.FileTransferCompleteReceived += c => files.HandleComplete(connection, c);
        session.Closed += () => files.ConnectionClosed(connection);
    }

    /// <summary>
    /// Subscribe before the transfer starts, or a fast completion is raised before anyone listens.
    /// Running continuations asynchronously keeps the test's await off the thread that raises the
    /// event. Later matches are ignored by TrySetResult.
    /// </summary>
    private static Task<(bool Ok, string? Message)> Completion(FileTransferService files, Func<string, bool> key)
    {
        var done = new TaskCompletionSource<(bool, string?)>(TaskCreationOptions.RunContinuationsAsynchronously);
        files.TransferCompleted += (k, ok, msg) => { if (key(k)) done.TrySetResult((ok, msg)); };
        return done.Task.WaitAsync(TestHost.Wait);
    }

    [Fact]
    public async Task File_arrives_whole_and_a_refused_one_is_reported()
    {
        await using var host = await TestHost.StartAsync(server.Url);
        await using var viewer = await TestViewer.StartAsync(server.Url);
        var viewerSession = await viewer.ConnectAsync(host.Signaling.DeviceId!);
        var hostSession = await host.Session.Task.WaitAsync(TestHost.Wait);

        var sender = new FileTransferService();
        var receiver = new FileTransferService();
        var accept = true;
        Wire(viewerSession, sender);
        Wire(hostSession, receiver, offer => accept ? receiver.AcceptAsync(offer, _downloads) : receiver.RejectAsync(offer));

        var source = Path.Combine(Directory.CreateDirectory(Path.Combine(_downloads, "kaynak")).FullName, "rapor.bin");
        // Three full chunks plus a partial last one.
        var bytes = new byte[3 * FileTransferService.ChunkSize + 1234];
        Random.Shared.NextBytes(bytes);
        await File.WriteAllBytesAsync(source, bytes);

        // Receiving keys begin with "in:", and their message carries the saved path.
        var received = Completion(receiver, k => k.StartsWith("in:"));
        var sent = Completion(sender, _ => true);
        var ticket = await sender.SendFileAsync(viewerSession.Connection, source, viewer.Signaling.DeviceId!);

        var (inOk, savedPath) = await received;
        Assert.True(inOk, savedPath);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(savedPath!));
        // The file is saved straight into the accept folder under its own name, not into the
        // source's subfolder.
        Assert.Equal(Path.Combine(_downloads, "rapor.bin"), savedPath);
        Assert.Equal((true, null), await sent);

        accept = false;
        // Excludes the first transfer's key, so only the second send can complete this.
        var refused = Completion(sender, k => k != ticket.LocalKey);
        await sender.SendFileAsync(viewerSession.Connection, source, viewer.Signaling.DeviceId!);
        Assert.Equal((false, "Alıcı dosyayı reddetti"), await refused);
        // GetFiles is not recursive, so the source subfolder is not counted: the refused file left
        // nothing behind.
        Assert.Single(Directory.GetFiles(_downloads));
    }

    [Fact]
    public async Task Clipboard_text_reaches_the_other_side()
    {
        await using var host = await TestHost.StartAsync(server.Url);
        await using var viewer = await TestViewer.StartAsync(server.Url);
        var viewerSession = await viewer.ConnectAsync(host.Signaling.DeviceId!);
        var hostSession = await host.Session.Task.WaitAsync(TestHost.Wait);

        var got = new TaskCompletionSource<ClipboardDataMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        hostSession.ClipboardReceived += m => got.TrySetResult(m);
        await viewerSession.SendClipboardAsync("kopyalanan yazı", viewer.Signaling.DeviceId!);

        var message = await got.Task.WaitAsync(TestHost.Wait);
        Assert.Equal("kopyalanan yazı", message.Text);
        Assert.Equal(viewer.Signaling.DeviceId, message.SenderDeviceId);
    }

    public void Dispose() => Directory.Delete(_downloads, recursive: true);
}
