using System.IO;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using BelneTor.Client.Services;
using BelneTor.Client.Views;
using Xunit;

namespace BelneTor.Tests.Viewer;

public class PromptTests
{
    private static void Click(Window dialog, string label) =>
        dialog.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task Host_prompt_accepts_denies_and_denies_when_the_countdown_ends()
    {
        var owner = new Window();
        owner.Show();

        // A 30-second countdown is long enough not to fire during the click.
        var accept = new ConnectionRequestWindow("123456789", 30);
        var accepted = accept.ShowDialog<bool?>(owner);
        Click(accept, "Kabul et");
        // Both the dialog result and the Accepted property must agree.
        Assert.True(await accepted == true && accept.Accepted);

        var deny = new ConnectionRequestWindow("123456789", 30);
        var denied = deny.ShowDialog<bool?>(owner);
        Click(deny, "Reddet");
        Assert.False(await denied);
        Assert.False(deny.Accepted);

        // A null result is what the caller turns into a rejection.
        var late = new ConnectionRequestWindow("123456789", 1);
        // A one-second countdown lets the timeout end the dialog without a click.
        Assert.Null(await late.ShowDialog<bool?>(owner));
        Assert.False(late.Accepted);
        owner.Close();
    }

    [AvaloniaTheory]
    [InlineData("Kabul et")]
    [InlineData("Reddet")]
    public async Task Incoming_file_answer_reaches_the_transfer_service(string answer)
    {
        await using var pair = await SessionPair.StartAsync();
        var dir = Directory.CreateTempSubdirectory("belnetor-viewer-").FullName;
        var source = Path.Combine(dir, "rapor.txt");
        await File.WriteAllTextAsync(source, "merhaba dünya");
        var sender = new FileTransferService();
        var receiver = new FileTransferService();
        // Each side completes on its own receive thread.
        var results = new System.Collections.Concurrent.ConcurrentQueue<(string Side, bool Ok, string? Message)>();
        sender.TransferCompleted += (_, ok, msg) => results.Enqueue(("gönderen", ok, msg));
        receiver.TransferCompleted += (_, ok, msg) => results.Enqueue(("alan", ok, msg));
        // The routing MainWindow wires for every session.
        pair.Viewer.FileTransferResponseReceived += r => sender.HandleResponse(pair.Viewer.Connection, r);
        pair.Viewer.FileTransferCompleteReceived += c => sender.HandleComplete(pair.Viewer.Connection, c);
        pair.Host.FileTransferDataReceived += d => receiver.HandleData(pair.Host.Connection, d);
        pair.Host.FileTransferCompleteReceived += c => receiver.HandleComplete(pair.Host.Connection, c);
        var owner = new Window();
        owner.Show();
        FileReceiveDialog? dialog = null;
        // The request arrives on a receive thread, so the dialog is created on the UI thread.
        pair.Host.FileTransferRequested += r => Dispatcher.UIThread.Post(async () =>
        {
            var offer = new IncomingFileOffer(pair.Host.Connection, r.TransferId, r.FileName, r.FileSize, r.TotalChunks);
            dialog = new FileReceiveDialog(pair.Host.PeerId, offer.FileName, offer.FileSize);
            var result = await dialog.ShowDialog<bool?>(owner);
            // Any result other than an accepted true is treated as a rejection.
            if (result == true && dialog.Accepted) await receiver.AcceptAsync(offer, Path.Combine(dir, "in"));
            else await receiver.RejectAsync(offer);
        });

        await sender.SendFileAsync(pair.Viewer.Connection, source, "987654321");
        await Wait.Until(() => dialog is { IsVisible: true });
        Click(dialog!, answer);

        if (answer == "Kabul et")
        {
            // On accept, both sides report success and the file content arrives intact.
            await Wait.Until(() => results.Count == 2);
            Assert.All(results, r => Assert.True(r.Ok));
            Assert.Equal("merhaba dünya", await File.ReadAllTextAsync(Path.Combine(dir, "in", "rapor.txt")));
        }
        else
        {
            // On reject, only the sender reports, with the rejection message, and the receive
            // folder is never created.
            await Wait.Until(() => results.Count == 1);
            Assert.Equal(("gönderen", false, "Alıcı dosyayı reddetti"), results.Single());
            Assert.False(Directory.Exists(Path.Combine(dir, "in")));
        }
        owner.Close();
        Directory.Delete(dir, true);
    }
}
