using System.Net;
using BelneTor.Core.Protocol;
using BelneTor.Server.Configuration;
using BelneTor.Server.Services;
using Microsoft.Extensions.Options;
using Xunit;

namespace BelneTor.Tests.Server;

public class ServerRulesTests
{
    /// <summary>
    /// Time moves only when a test sets Now.
    /// </summary>
    private sealed class ManualClock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// The same fill byte gives the same secret. Every device shares one default address unless ip
    /// is given.
    /// </summary>
    private static DeviceRegistration Device(string connection, byte secret, string? preferredId = null, string ip = "203.0.113.7") =>
        new(connection, preferredId, Enumerable.Repeat(secret, 32).ToArray(), 2, IPAddress.Parse(ip), () => { });

    [Fact]
    public void Registry_evicts_the_oldest_offline_device_when_full_and_refuses_when_all_are_online()
    {
        var clock = new ManualClock();
        var registry = new DeviceRegistry(Options.Create(new SignalingOptions { MaxDevices = 2 }), clock);
        var oldest = registry.Register(Device("c1", 1)).DeviceId;
        registry.Unregister("c1");
        // The first device is a minute older, so it is the one evicted.
        clock.Now += TimeSpan.FromMinutes(1);
        registry.Register(Device("c2", 2));
        registry.Unregister("c2");

        Assert.True(registry.Register(Device("c3", 3)).Success);
        Assert.Equal(2, registry.DeviceCount);
        // The oldest binding went first, so another secret may now take its id.
        Assert.Equal(oldest, registry.Register(Device("c4", 9, oldest)).DeviceId);
        // c3 and c4 are both online, so no device can be evicted.
        Assert.Equal(RegistrationErrors.RegistryFull, registry.Register(Device("c6", 6)).Error);
    }

    [Fact]
    public void Registry_limits_new_devices_per_address()
    {
        // Every device below uses the default address, so the third new one in the hour is over
        // the limit.
        var registry = new DeviceRegistry(Options.Create(new SignalingOptions { NewDevicesPerAddressPerHour = 2, MaxDevices = 2 }), new ManualClock());

        Assert.True(registry.Register(Device("c1", 1)).Success);
        Assert.True(registry.Register(Device("c2", 2)).Success);
        registry.Unregister("c1");
        Assert.Equal(RegistrationErrors.RateLimited, registry.Register(Device("c3", 3)).Error);
        // The refused attempt evicted no offline device.
        Assert.Equal(2, registry.DeviceCount);
        // The limit is per address, so a device from another address still registers.
        Assert.True(registry.Register(Device("c4", 4, ip: "198.51.100.1")).Success);
    }

    [Fact]
    public void Rate_limiter_refuses_at_its_limit_until_the_oldest_event_leaves_the_window_and_caps_keys()
    {
        var clock = new ManualClock();
        // Two events per one-minute window per key, and at most two keys.
        var limiter = new KeyedRateLimiter(2, TimeSpan.FromMinutes(1), 2, clock);
        Assert.True(limiter.TryAcquire("a"));
        clock.Now += TimeSpan.FromSeconds(10);
        Assert.True(limiter.TryAcquire("a"));

        Assert.False(limiter.TryAcquire("a"));
        // The oldest event was at 0 s and now is 10 s, so it leaves the window in 60 − 10 = 50 s.
        Assert.Equal(TimeSpan.FromSeconds(50), limiter.RetryAfter("a"));
        Assert.True(limiter.TryAcquire("b"));
        Assert.False(limiter.TryAcquire("c"));                     // table full

        clock.Now += TimeSpan.FromSeconds(50);
        Assert.Null(limiter.RetryAfter("a"));
        Assert.True(limiter.TryAcquire("a"));
        clock.Now += TimeSpan.FromMinutes(1);
        // At two minutes no key has an event inside the last minute.
        Assert.True(limiter.TryAcquire("c"));                      // idle keys pruned to make room
    }

    [Fact]
    public void Sessions_are_capped_participant_checked_and_expire()
    {
        var clock = new ManualClock();
        var sessions = new SessionManager(Options.Create(new SignalingOptions { MaxSessions = 1, MaxSessionHours = 1 }), clock);
        var session = sessions.TryCreateSession("111111111", "222222222", ConnectionPermissions.None)!;

        Assert.True(Guid.TryParse(session.SessionId, out _));
        // MaxSessions is 1, so a second session is refused while the first lives.
        Assert.Null(sessions.TryCreateSession("111111111", "333333333", ConnectionPermissions.None));
        Assert.True(sessions.IsParticipant(session, "222222222"));
        Assert.False(sessions.IsParticipant(session, "333333333"));
        Assert.False(sessions.IsParticipant(session, null));

        clock.Now += TimeSpan.FromHours(1);
        // One hour reaches MaxSessionHours. Prune removes the session and returns how many it
        // removed.
        Assert.Equal(1, sessions.Prune());
        Assert.Null(sessions.GetSession(session.SessionId));
        Assert.NotNull(sessions.TryCreateSession("111111111", "333333333", ConnectionPermissions.None));
    }

    [Fact]
    public void Request_slots_count_per_viewer_and_per_host()
    {
        // A request spends a slot for its viewer and one for its host, each counted separately.
        var sessions = new SessionManager(Options.Create(new SignalingOptions
        {
            ConnectRequestsPerViewerPerMinute = 1,
            ConnectRequestsPerHostPerMinute = 2,
        }), new ManualClock());

        Assert.True(sessions.TryAcquireRequestSlot("v1", "h"));
        Assert.False(sessions.TryAcquireRequestSlot("v1", "h2"));  // viewer spent
        Assert.True(sessions.TryAcquireRequestSlot("v2", "h"));
        Assert.False(sessions.TryAcquireRequestSlot("v3", "h"));   // host spent
    }

    [Fact]
    public void Advertisements_keep_only_lan_claims_and_refuse_malformed_ones()
    {
        var observed = IPAddress.Parse("203.0.113.7");
        EndpointAdvertisement Ad(int port = 4000, int mapped = 0, params string[] lan) =>
            new() { LanAddresses = [.. lan], ListenPort = port, MappedPublicPort = mapped };

        // The IPv4-mapped form comes back as plain IPv4. The public address is dropped. Link-local
        // and private addresses are kept in their order.
        var kept = PeerCandidates.Validate(Ad(lan: ["::ffff:192.168.1.5", "8.8.8.8", "fe80::1", "10.0.0.2"]), observed)!;

        Assert.Equal(["192.168.1.5", "fe80::1", "10.0.0.2"], kept.LanAddresses.Select(a => a.ToString()));
        // Nine LAN addresses reject the whole advertisement; the list is not trimmed.
        Assert.Null(PeerCandidates.Validate(Ad(lan: Enumerable.Repeat("10.0.0.1", 9).ToArray()), observed));
        Assert.Null(PeerCandidates.Validate(Ad(lan: ["not-an-ip"]), observed));
        // A listen port of 0 is refused, and so is a mapped port above 65535.
        Assert.Null(PeerCandidates.Validate(Ad(port: 0), observed));
        Assert.Null(PeerCandidates.Validate(Ad(mapped: 65536), observed));
    }

    [Fact]
    public void Candidates_put_lan_first_on_a_shared_network_and_the_observed_address_on_the_mapped_port()
    {
        OnlineDevice Online(string ip, DeviceEndpoints endpoints) => new()
        {
            DeviceId = "111111111", ConnectionId = ip, ProtocolVersion = 2,
            ObservedAddress = IPAddress.Parse(ip), Endpoints = endpoints,
        };
        var endpoints = new DeviceEndpoints([IPAddress.Parse("192.168.1.5")], 4000, 40000);
        var host = Online("203.0.113.7", endpoints);

        // The same observed address counts as one network: LAN first, then the observed address on
        // the mapped port.
        var shared = PeerCandidates.Build(host, Online("203.0.113.7", DeviceEndpoints.None), out var sameNetwork);
        // Across networks only the public candidate remains.
        var apart = PeerCandidates.Build(host, Online("198.51.100.1", DeviceEndpoints.None), out var sameApart);
        // Without a mapped port there is no public candidate, and LAN addresses are not offered
        // across networks, so nothing is left.
        var unmapped = PeerCandidates.Build(Online("203.0.113.7", endpoints with { MappedPublicPort = 0 }),
            Online("198.51.100.1", DeviceEndpoints.None), out _);

        Assert.True(sameNetwork);
        Assert.Equal([("192.168.1.5", 4000), ("203.0.113.7", 40000)], shared.Select(c => (c.Address, c.Port)));
        Assert.False(sameApart);
        Assert.Equal(PeerCandidateKind.Public, Assert.Single(apart).Kind);
        Assert.Empty(unmapped);
    }
}
