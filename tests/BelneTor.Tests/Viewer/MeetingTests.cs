using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BelneTor.Client.Services;
using BelneTor.Client.Views;
using BelneTor.Core.Protocol;
using BelneTor.Core.Services;
using Xunit;

namespace BelneTor.Tests.Viewer;

public class MeetingTests
{
    [AvaloniaFact]
    public async Task Roster_speakers_come_and_go_with_their_session_and_mute_for_all_shows()
    {
        await using var pair = await SessionPair.StartAsync();
        var speakers = new SpeakerRegistry();
        var host = speakers.Add(pair.Viewer, "123 456 789", "Ev sahibi");
        // The direct speaker is removed when its session closes.
        pair.Viewer.Closed += () => speakers.Remove(pair.Viewer);
        pair.Viewer.RosterReceived += entries =>
        {
            // Find-or-add keeps a repeated roster from adding the same device twice.
            foreach (var e in entries)
                (speakers.FindRelayed(pair.Viewer, e.DeviceId) ?? speakers.AddRelayed(pair.Viewer, e.DeviceId, e.DeviceId, e.Name))
                    .MutedForAll = e.MutedForAll;
        };

        await pair.Host.SendRosterAsync([new RosterEntry { DeviceId = "111222333", Name = "Ali", MutedForAll = true }]);
        // MutedForAll from the roster shows up as Silenced.
        await Wait.Until(() => speakers.FindRelayed(pair.Viewer, "111222333") is { Silenced: true });

        // The window takes a snapshot function so it always reads the current list.
        var meeting = new MeetingWindow(() => speakers.Snapshot(), _ => false);
        meeting.Show();
        await Wait.Until(() => meeting.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == "herkes için sessiz"));
        meeting.Close();

        // The host ends the session: its speaker and the ones relayed over it go.
        await pair.Host.EndAsync();
        // A count of zero shows the relayed speaker left along with the direct one.
        await Wait.Until(() => speakers.Snapshot().Count == 0);
    }

    [AvaloniaFact]
    public async Task Presentation_offer_accept_stop_ends_with_the_host_presenting_again()
    {
        await using var pair = await SessionPair.StartAsync(ViewerWindowTests.FrameWidth, ViewerWindowTests.FrameHeight);
        var window = await ViewerWindowTests.OpenWithFrameAsync(pair);
        var handover = new PresenterHandover();
        var atViewer = new List<PresenterMessage>();
        var atHost = new List<PresenterMessage>();
        pair.Viewer.PresenterReceived += atViewer.Add;
        pair.Host.PresenterReceived += atHost.Add;
        window.StopPresentingRequested += () => pair.Viewer.SendPresenterAsync(new PresenterMessage { Action = PresenterAction.Stop });
        // Offer and accept share one timestamp so the handover cannot expire between them.
        var now = Environment.TickCount64;

        Assert.True(handover.TryOffer("987654321", now));
        await pair.Host.SendPresenterAsync(new PresenterMessage { Action = PresenterAction.Offer });
        await Wait.Until(() => atViewer.Count == 1);
        Assert.Equal(PresenterAction.Offer, atViewer[0].Action);

        // A viewer cannot announce a presenter to the host: the host drops Changed.
        await pair.Viewer.SendPresenterAsync(new PresenterMessage { Action = PresenterAction.Changed, PresenterDeviceId = "987654321" });
        await pair.Viewer.SendPresenterAsync(new PresenterMessage { Action = PresenterAction.Accept });
        // Only the Accept arrives, which shows the earlier Changed was dropped.
        await Wait.Until(() => atHost.Count == 1);
        Assert.Equal(PresenterAction.Accept, atHost[0].Action);
        Assert.True(handover.TryAccept("987654321", now));

        await pair.Host.SendPresenterAsync(new PresenterMessage { Action = PresenterAction.Changed, PresenterDeviceId = "987654321", PresenterName = "Ben" });
        await Wait.Until(() => atViewer.Count == 2);
        Assert.Equal("987654321", atViewer[1].PresenterDeviceId);
        // Marking the presentation as the viewer's own shows the "Sunumu bitir" button.
        window.SetPresenter(null, isMine: true);

        window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Sunumu bitir")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Wait.Until(() => atHost.Count == 2);
        Assert.Equal(PresenterAction.Stop, atHost[1].Action);
        // Ending the handover returns the device that was presenting.
        Assert.Equal("987654321", handover.End());

        await pair.Host.SendPresenterAsync(new PresenterMessage { Action = PresenterAction.Changed });
        await Wait.Until(() => atViewer.Count == 3);
        Assert.Null(atViewer[2].PresenterDeviceId);
        // With the host presenting again, viewer key presses must reach the host's input.
        window.SetPresenter(null, isMine: false);
        window.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        await Wait.Until(() => !pair.Input.Events.IsEmpty);
        window.Close();
    }
}
