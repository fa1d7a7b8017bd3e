using Xunit;
using System.Diagnostics;
using System.Security.Cryptography;
using MessagePack;
using BelneTor.Client.Services;
using BelneTor.Core.Protocol;
using BelneTor.Core.Security;
using BelneTor.Network;

namespace BelneTor.Tests.Network;

/// <summary>The server composition on a free loopback port, as --local-server hosts it.</summary>
public sealed class LoopbackServer : IAsyncLifetime
{
    /// <summary>
    /// Port 0 lets the OS pick a free port. Url is valid only after InitializeAsync has started the
    /// server.
    /// </summary>
    private readonly EmbeddedServer _server = new("http://127.0.0.1:0");
    public string Url => _server.Address!;
    public Task InitializeAsync() => _server.StartAsync();
    public Task DisposeAsync() => _server.DisposeAsync().AsTask();
}

/// <summary>A host joined the way MainWindow joins it: listener, gate, signaling, relay wait.</summary>
internal sealed class TestHost : IAsyncDisposable
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    public PeerListener Listener { get; } = new();
    public PendingSessionApprovals Approvals { get; } = new();
    public PeerAdmissionGate Gate { get; }
    public SignalingClient Signaling { get; } = new();
    /// <summary>
    /// Continuations run asynchronously, so TrySetResult does not run the test's code on the gate's
    /// thread.
    /// </summary>
    public TaskCompletionSource<RemoteSession> Session { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public List<PeerRejection> Rejections { get; } = [];
    /// <summary>The operator's answer; null accepts (IssueSessionApproval).</summary>
    public Func<ConnectRequestMessage, ConnectResponseMessage?> Answer { get; set; } = _ => null;

    private TestHost()
    {
        Gate = new PeerAdmissionGate(Listener, Approvals);
        Gate.Rejected += r => { lock (Rejections) Rejections.Add(r); };
    }

    /// <summary>advertisedPort null publishes the listener's real port.</summary>
    public static async Task<TestHost> StartAsync(string url, int? advertisedPort = null)
    {
        var host = new TestHost();
        host.Listener.Start(0);
        // The gate loop is not awaited. Admitted peers reach Session through AdmitAsync.
        _ = Task.Run(() => host.Gate.RunAsync(host.AdmitAsync));
        // A null answer from Answer falls through to Accept, which issues an approval.
        host.Signaling.ConnectionRequested += request => Task.FromResult(host.Answer(request) ?? host.Accept(request));
        host.Signaling.RelayTicketReceived += ticket => _ = host.WaitOnRelayAsync(ticket);
        await host.Signaling.ConnectAsync(url, null, RandomNumberGenerator.GetBytes(32));
        Assert.True(await host.Signaling.PublishEndpointsAsync(new EndpointAdvertisement
        {
            LanAddresses = ["127.0.0.1"], ListenPort = advertisedPort ?? host.Listener.Port
        }));
        return host;
    }

    private ConnectResponseMessage Accept(ConnectRequestMessage request)
    {
        // Assumes the request carries a session ID. A failed issue fails the test inside the
        // signaling callback.
        Assert.True(Approvals.TryIssue(request.SessionId!, request.SourceDeviceId, ConnectionPermissions.All, out var key));
        return new ConnectResponseMessage
        {
            Accepted = true, GrantedPermissions = ConnectionPermissions.All, SessionKey = key,
            CertificateSha256 = Listener.CertificateSha256
        };
    }

    private async Task WaitOnRelayAsync(RelayTicketMessage ticket)
    {
        try
        {
            var stream = await RelayClient.ConnectAsync(ticket,
                TimeSpan.FromSeconds(ticket.ExpiresInSeconds) + RelayClient.PairingGrace, CancellationToken.None);
            // A null result means the gate refused the relayed stream, and no session is made.
            if (await Gate.AdmitRelayedAsync(stream, ticket.SessionId) is { } admitted)
                await AdmitAsync(admitted);
        }
        catch (RelayException)
        {
            // The viewer went direct; its relay seat never came.
        }
    }

    private Task AdmitAsync(AdmittedPeer admitted)
    {
        var session = new RemoteSession(admitted.Connection, admitted.Approval.SessionId,
            admitted.Approval.ViewerDeviceId, ConnectionPermissions.All & admitted.Approval.Permissions, isHost: true);
        session.Start();
        // Only the first admitted session is kept; TrySetResult ignores any later one.
        Session.TrySetResult(session);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        // The session is disposed only if one was admitted.
        if (Session.Task.IsCompletedSuccessfully) await Session.Task.Result.DisposeAsync();
        await Signaling.DisposeAsync();
        Listener.Dispose();
    }
}

/// <summary>A viewer joined the way OnConnectToRemote and OnPeerRouteReceived join it.</summary>
internal sealed class TestViewer : IAsyncDisposable
{
    private static readonly MessagePackSerializerOptions Options =
        MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData);
    public SignalingClient Signaling { get; } = new();
    public TaskCompletionSource<PeerRouteMessage> Route { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public RemoteSession? Session { get; private set; }

    public static async Task<TestViewer> StartAsync(string url)
    {
        var viewer = new TestViewer();
        viewer.Signaling.PeerRouteReceived += route => viewer.Route.TrySetResult(route);
        await viewer.Signaling.ConnectAsync(url, null, RandomNumberGenerator.GetBytes(32));
        return viewer;
    }

    public async Task<RemoteSession> ConnectAsync(string hostId)
    {
        var response = await Signaling.RequestConnectAsync(hostId).WaitAsync(TestHost.Wait);
        Assert.True(response.Accepted, response.Reason);
        var route = await Route.Task.WaitAsync(TestHost.Wait);
        var reached = await new PeerConnector().ConnectAsync(route, Stopwatch.StartNew()).WaitAsync(TestHost.Wait);
        await reached.Connection.SendAsync(MessageType.SessionJoin, MessagePackSerializer.Serialize(new SessionJoinMessage
        {
            DeviceId = Signaling.DeviceId!, SessionId = route.SessionId, DisplayName = "izleyici", SessionKey = route.SessionKey
        }, Options));
        Session = new RemoteSession(reached.Connection, route.SessionId, "remote-host", ConnectionPermissions.All, isHost: false);
        Session.Start();
        return Session;
    }

    public async ValueTask DisposeAsync()
    {
        if (Session is not null) await Session.DisposeAsync();
        await Signaling.DisposeAsync();
    }
}
