using Xunit;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using BelneTor.Client.Services;
using BelneTor.Core.Protocol;
using BelneTor.Network;

namespace BelneTor.Tests.Network;

public sealed class PeerLinkTests(LoopbackServer server) : IClassFixture<LoopbackServer>
{
    private static async Task<string> ChatAsync(RemoteSession from, RemoteSession to, string text)
    {
        var got = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before sending, so a fast reply cannot be missed.
        to.ChatReceived += m => got.TrySetResult(m.Text);
        await from.SendChatAsync(text, "1");
        return await got.Task.WaitAsync(TestHost.Wait);
    }

    [Fact]
    public async Task Viewer_reaches_host_by_id_directly_and_chats()
    {
        await using var host = await TestHost.StartAsync(server.Url);
        await using var viewer = await TestViewer.StartAsync(server.Url);

        var session = await viewer.ConnectAsync(host.Signaling.DeviceId!);
        var hostSession = await host.Session.Task.WaitAsync(TestHost.Wait);

        // The real port is advertised, so the direct candidate wins and the link is not relayed.
        Assert.False(session.Connection.IsRelayed);
        Assert.Equal(viewer.Signaling.DeviceId, hostSession.PeerId);
        Assert.Equal("merhaba", await ChatAsync(session, hostSession, "merhaba"));
        Assert.Equal("selam", await ChatAsync(hostSession, session, "selam"));
    }

    [Fact]
    public async Task Viewer_falls_back_to_the_relay_when_direct_candidates_fail()
    {
        await using var host = await TestHost.StartAsync(server.Url, advertisedPort: ClosedPort());
        await using var viewer = await TestViewer.StartAsync(server.Url);

        var session = await viewer.ConnectAsync(host.Signaling.DeviceId!);
        var hostSession = await host.Session.Task.WaitAsync(TestHost.Wait);

        Assert.True(session.Connection.IsRelayed);
        Assert.True(hostSession.Connection.IsRelayed);
        Assert.Equal("aktarıcı üzerinden", await ChatAsync(session, hostSession, "aktarıcı üzerinden"));
        // More than one relay message in one frame still arrives whole.
        var big = new string('x', 3000);
        Assert.Equal(big, await ChatAsync(hostSession, session, big));
    }

    [Fact]
    public async Task Refused_request_gives_no_route()
    {
        await using var host = await TestHost.StartAsync(server.Url);
        host.Answer = _ => new ConnectResponseMessage { Accepted = false, Reason = "Kullanıcı tarafından reddedildi" };
        await using var viewer = await TestViewer.StartAsync(server.Url);

        var response = await viewer.Signaling.RequestConnectAsync(host.Signaling.DeviceId!).WaitAsync(TestHost.Wait);

        Assert.False(response.Accepted);
        Assert.Equal("Kullanıcı tarafından reddedildi", response.Reason);
        // A refusal sends no route and leaves no issued approval behind.
        Assert.False(viewer.Route.Task.IsCompleted);
        Assert.Equal(0, host.Approvals.Count);
    }

    [Fact]
    public async Task Wrong_pin_is_a_certificate_mismatch_and_the_gate_reports_it()
    {
        await using var host = await TestHost.StartAsync(server.Url);
        // Hashing the real pin gives a different 32-byte value, so the TLS pin check must fail.
        var wrongPin = SHA256.HashData(host.Listener.CertificateSha256!);

        await Assert.ThrowsAsync<PeerCertificateMismatchException>(() =>
            PeerListener.ConnectAsync("127.0.0.1", host.Listener.Port, wrongPin).WaitAsync(TestHost.Wait));
        // The host side sees the failed handshake as InvalidHandshake.
        await WaitUntil(() => host.Rejections.Count > 0);
        Assert.Equal(PeerRejectReason.InvalidHandshake, host.Rejections[0].Reason);
    }

    /// <summary>
    /// The probe frees the port at once, so nothing should be listening there when it is
    /// advertised.
    /// </summary>
    internal static int ClosedPort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Unlike WaitForAsync, this fails the test with "zaman aşımı" after TestHost.Wait (20 s).
    /// </summary>
    internal static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + TestHost.Wait;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "zaman aşımı");
            await Task.Delay(20);
        }
    }
}
