using BelneTor.Core.Protocol;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace BelneTor.Tests.Server;

public class SignalingHubTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Register_gives_an_id_that_the_same_secret_reclaims_and_the_old_connection_is_superseded()
    {
        await using var server = await LoopbackServer.StartAsync();
        var superseded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var (first, registered) = await server.RegisterAsync(LoopbackServer.Secret(1),
            handlers: c => c.On(SignalingProtocol.SupersededEvent, () => superseded.TrySetResult()));
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        first.Closed += _ => { closed.TrySetResult(); return Task.CompletedTask; };

        Assert.True(registered.Success);
        Assert.True(BelneTor.Core.DeviceId.IsValid(registered.DeviceId));
        // The server listens on loopback, so that is the address it observes.
        Assert.Equal("127.0.0.1", registered.ObservedAddress);
        Assert.True(registered.RelayAvailable);

        // The same secret reclaims the id, and the earlier connection is told it is superseded and
        // is then closed.
        var (_, again) = await server.RegisterAsync(LoopbackServer.Secret(1), registered.DeviceId);

        Assert.Equal(registered.DeviceId, again.DeviceId);
        Assert.False(again.PreferredIdRejected);
        await superseded.Task.WaitAsync(Wait);
        await closed.Task.WaitAsync(Wait);
    }

    [Fact]
    public async Task Register_refuses_a_taken_id_to_another_secret_and_malformed_secrets()
    {
        // With legacy registration off, a missing secret gets its own error.
        await using var server = await LoopbackServer.StartAsync(("Signaling:AllowLegacyRegistration", "false"));
        var (_, owner) = await server.RegisterAsync(LoopbackServer.Secret(1));

        var (_, other) = await server.RegisterAsync(LoopbackServer.Secret(2), owner.DeviceId);
        // One byte short of a 32-byte secret.
        var (_, shortSecret) = await server.RegisterAsync(new byte[31]);
        var (_, noSecret) = await server.RegisterAsync([]);

        // A taken id is not an error: the caller gets a fresh id and a flag saying its preference
        // was rejected.
        Assert.True(other.Success);
        Assert.True(other.PreferredIdRejected);
        Assert.NotEqual(owner.DeviceId, other.DeviceId);
        Assert.Equal(RegistrationErrors.InvalidRequest, shortSecret.Error);
        Assert.Equal(RegistrationErrors.LegacyRegistrationDisabled, noSecret.Error);
    }

    [Fact]
    public async Task Out_of_range_settings_stop_the_server_at_start()
    {
        // Option validation runs at start, so an out-of-range lifetime throws from StartAsync.
        await Assert.ThrowsAsync<Microsoft.Extensions.Options.OptionsValidationException>(
            () => LoopbackServer.StartAsync(("Relay:TokenLifetimeSeconds", "1")));
    }

    [Fact]
    public async Task Claimed_ids_survive_a_restart_through_the_state_file()
    {
        // A unique file per run, so parallel or repeated runs do not share state.
        var stateFile = Path.Combine(Path.GetTempPath(), $"belnetor-state-{Guid.NewGuid():N}.json");
        try
        {
            string id;
            // The first server is disposed before the second starts, so only the state file
            // carries the claim across.
            await using (var first = await LoopbackServer.StartAsync(("Signaling:StateFile", stateFile)))
                id = (await first.RegisterAsync(LoopbackServer.Secret(1))).Response.DeviceId;

            await using var second = await LoopbackServer.StartAsync(("Signaling:StateFile", stateFile));
            // The other secret asks first; its rejection must not move the id away from its owner.
            var (_, other) = await second.RegisterAsync(LoopbackServer.Secret(2), id);
            var (_, owner) = await second.RegisterAsync(LoopbackServer.Secret(1), id);

            Assert.True(other.PreferredIdRejected);
            Assert.Equal((id, false), (owner.DeviceId, owner.PreferredIdRejected));
        }
        finally
        {
            File.Delete(stateFile);
        }
    }

    [Fact]
    public async Task Accepted_request_gives_the_host_its_ticket_and_the_viewer_its_route()
    {
        await using var server = await LoopbackServer.StartAsync();
        var hostTicket = new TaskCompletionSource<RelayTicketMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        ConnectRequestMessage? asked = null;
        var (host, hostReg) = await server.RegisterAsync(LoopbackServer.Secret(1), handlers: c =>
        {
            c.On<ConnectRequestMessage, ConnectResponseMessage>("ConnectionRequested", request =>
            {
                asked = request;
                // The host's session key must not be passed on to the viewer in this response.
                return new ConnectResponseMessage
                {
                    Accepted = true,
                    GrantedPermissions = ConnectionPermissions.All,
                    SessionKey = new byte[32],
                    CertificateSha256 = new byte[32],
                };
            });
            c.On<RelayTicketMessage>(SignalingProtocol.RelayTicketEvent, t => hostTicket.TrySetResult(t));
        });
        // The public LAN address is dropped and no mapped port is published, so the route gets a
        // single LAN candidate.
        Assert.True(await host.InvokeAsync<bool>(SignalingProtocol.PublishEndpointsMethod,
            new EndpointAdvertisement { LanAddresses = ["10.0.0.5", "8.8.8.8"], ListenPort = 4000 }));

        var routed = new TaskCompletionSource<PeerRouteMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var (viewer, viewerReg) = await server.RegisterAsync(LoopbackServer.Secret(2), handlers: c =>
        {
            c.On<PeerRouteMessage>(SignalingProtocol.PeerRouteEvent, r => routed.TrySetResult(r));
            c.On<string>("SessionEnded", id => ended.TrySetResult(id));
        });

        var response = await viewer.InvokeAsync<ConnectResponseMessage>("RequestConnect",
            new ConnectRequestMessage { TargetDeviceId = hostReg.DeviceId, SourceDeviceId = "999999999", RequestedPermissions = ConnectionPermissions.ViewScreen });

        Assert.True(response.Accepted, response.Reason);
        // The host granted everything; the viewer gets no more than it asked for.
        Assert.Equal(ConnectionPermissions.ViewScreen, response.GrantedPermissions);
        Assert.Equal(viewerReg.DeviceId, asked!.SourceDeviceId);
        // The viewer's key comes only through the route message.
        Assert.Null(response.SessionKey);
        var route = await routed.Task.WaitAsync(Wait);
        Assert.Equal(response.SessionId, route.SessionId);
        Assert.Equal(32, route.SessionKey.Length);
        var candidate = Assert.Single(route.Candidates);
        Assert.Equal(("10.0.0.5", 4000, PeerCandidateKind.Lan), (candidate.Address, candidate.Port, candidate.Kind));
        Assert.Equal(RelayRole.Viewer, route.Relay!.Role);
        var ticket = await hostTicket.Task.WaitAsync(Wait);
        Assert.Equal((RelayRole.Host, response.SessionId), (ticket.Role, ticket.SessionId));
        // The ticket URL is built from the server's own address, switched to ws.
        Assert.Equal(server.Url.Replace("http", "ws") + RelayProtocol.Path, ticket.Url);

        // The host drops off signaling without a goodbye: the viewer is told the session ended.
        await host.DisposeAsync();
        Assert.Equal(response.SessionId, await ended.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task Refusal_offline_target_and_rate_limit_reach_the_viewer_as_reasons()
    {
        // One request a minute per viewer, so the third call is rate limited.
        await using var server = await LoopbackServer.StartAsync(("Signaling:ConnectRequestsPerViewerPerMinute", "1"));
        var (_, hostReg) = await server.RegisterAsync(LoopbackServer.Secret(1), handlers: c =>
            c.On<ConnectRequestMessage, ConnectResponseMessage>("ConnectionRequested",
                _ => new ConnectResponseMessage { Accepted = false, Reason = "Meşgul\u0007", SessionKey = new byte[32] }));
        var (viewer, _) = await server.RegisterAsync(LoopbackServer.Secret(2));
        Task<ConnectResponseMessage> Request(string target) => viewer.InvokeAsync<ConnectResponseMessage>("RequestConnect",
            new ConnectRequestMessage { TargetDeviceId = target });

        var refused = await Request(hostReg.DeviceId);
        var offline = await Request("123456789");
        var limited = await Request(hostReg.DeviceId);

        Assert.False(refused.Accepted);
        Assert.Equal("Meşgul", refused.Reason);
        Assert.Null(refused.SessionKey);
        Assert.Equal("Device is offline or does not exist", offline.Reason);
        Assert.Equal("Too many connection requests, try again later", limited.Reason);
    }
}
