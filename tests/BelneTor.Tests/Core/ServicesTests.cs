using BelneTor.Core.Models;
using BelneTor.Core.Services;
using Xunit;

namespace BelneTor.Tests.Core;

public class FeatureGateTests
{
    [Fact]
    public void Free_plan_allows_two_devices_two_person_meetings_and_1_GB_files()
    {
        var gate = new FeatureGate { License = null! };

        Assert.True(gate.IsFree);
        Assert.True(gate.CanAddDevice(1));
        Assert.False(gate.CanAddDevice(2));
        Assert.True(gate.CanAcceptParticipant(0));
        Assert.False(gate.CanAcceptParticipant(1));
        Assert.True(gate.CanTransferFile(1024));
        Assert.False(gate.CanTransferFile(1025));
        Assert.Equal((1080, 30), (gate.VideoCap.MaxHeight, gate.VideoCap.MaxFps));
    }

    [Fact]
    public void Trial_counts_as_free_and_a_negative_limit_is_unlimited()
    {
        var features = FeaturePermissions.Free();
        features.MaxTransferMB = -1;
        features.MaxDevices = 0;
        var gate = new FeatureGate { License = new LicenseInfo { Valid = true, Plan = LicenseInfo.PlanTrial, Features = features } };

        Assert.True(gate.IsFree);
        Assert.True(gate.CanTransferFile(long.MaxValue));
        Assert.False(gate.CanAddDevice(0));
    }
}

public class PresenterHandoverTests
{
    [Fact]
    public void Offer_then_accept_hands_over_and_leaving_releases()
    {
        var handover = new PresenterHandover();
        Assert.True(handover.TryOffer("a", 0));
        Assert.True(handover.TryOffer("b", 0));

        Assert.True(handover.TryAccept("a", 30_000));
        Assert.Equal("a", handover.Presenter);
        Assert.False(handover.TryOffer("b", 30_000));
        Assert.True(handover.MayMuteForAll("a", "b"));
        Assert.False(handover.MayMuteForAll("b", "a"));

        Assert.True(handover.PeerLeft("a"));
        Assert.Null(handover.Presenter);
        Assert.False(handover.TryAccept("b", 30_000));
    }

    [Fact]
    public void Late_accept_is_refused_and_uses_up_the_offer()
    {
        var handover = new PresenterHandover();
        handover.TryOffer("a", 0);

        Assert.Empty(handover.ExpireOffers(30_000));
        Assert.False(handover.TryAccept("a", 30_001));
        Assert.False(handover.HasOffer("a", 0));
    }
}

/// <summary>Both stores write under the temporary home; nothing else in the suite may write them meanwhile.</summary>
[CollectionDefinition(nameof(LocalStoreTests), DisableParallelization = true)]
public class LocalStoreCollection;

[Collection(nameof(LocalStoreTests))]
public class LocalStoreTests
{
    [Fact]
    public void Saved_devices_persist_as_nine_digit_ids()
    {
        var devices = new DeviceManagerService();
        foreach (var d in devices.GetAll()) devices.RemoveDevice(d.DeviceId);

        Assert.Equal("123456789", devices.AddDevice("123 456-789", " Ofis ")!.DeviceId);
        Assert.Null(devices.AddDevice("123456789", "again"));
        Assert.Null(devices.AddDevice("12345678", "short"));

        var reloaded = new DeviceManagerService().GetAll();
        Assert.Equal("Ofis (123 456 789)", Assert.Single(reloaded).DisplayLabel);
    }

    [Fact]
    public void Session_history_completes_the_newest_active_entry_and_keeps_fifty()
    {
        var history = new SessionHistoryService();
        history.Clear();
        history.AddEntry("111222333", SessionDirection.Incoming);
        history.AddEntry("111222333", SessionDirection.Outgoing, "Ev");
        history.CompleteEntry("111222333", SessionResult.Completed);

        var entries = new SessionHistoryService().GetAll();
        Assert.Equal((SessionResult.Completed, SessionDirection.Outgoing, "Ev"), (entries[0].Result, entries[0].Direction, entries[0].DeviceName));
        Assert.Equal(SessionResult.Active, entries[1].Result);

        for (var i = 0; i < 60; i++) history.AddEntry("444555666", SessionDirection.Incoming);
        Assert.Equal(50, new SessionHistoryService().GetAll().Count);
    }
}
