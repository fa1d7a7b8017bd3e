using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using MessagePack;
using Xunit;
using BelneTor.Core.Protocol;
using BelneTor.Core.Security;
using BelneTor.Network;

namespace BelneTor.Tests.Network;

public sealed class NetworkRuleTests(LoopbackServer server) : IClassFixture<LoopbackServer>
{
    /// <summary>
    /// Same as the host helper's pair, except that A is the connecting side here.
    /// </summary>
    private static async Task<(StreamConnection A, StreamConnection B)> PlainPairAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var accepted = await listener.AcceptTcpClientAsync();
        listener.Stop();
        return (new StreamConnection(client.GetStream(), false), new StreamConnection(accepted.GetStream(), false));
    }

    [Fact]
    public async Task Frame_caps_are_checked_before_the_payload_and_a_zero_cap_keeps_framing()
    {
        var (a, b) = await PlainPairAsync();
        await using var _ = a;
        await using var __ = b;
        await a.SendAsync(MessageType.ScreenUpdate, new byte[5000]);
        await a.SendAsync(MessageType.ChatMessage, [1, 2, 3]);
        await a.SendAsync(MessageType.ChatMessage, new byte[100]);

        // The cap is chosen per message type and checked from the header, before the payload. Cap
        // 0 skips the 5000 bytes and returns an empty payload, but the next frame still reads
        // intact. The 100-byte chat exceeds its 64-byte cap and throws.
        var drained = await b.ReceiveAsync(t => t == MessageType.ScreenUpdate ? 0 : 64, default);
        Assert.Equal(MessageType.ScreenUpdate, drained!.Value.Type);
        Assert.Empty(drained.Value.Payload);
        var next = await b.ReceiveAsync(_ => 64, default);
        Assert.Equal([1, 2, 3], next!.Value.Payload);
        await Assert.ThrowsAsync<InvalidDataException>(() => b.ReceiveAsync(_ => 64, default));
    }

    [Fact]
    public async Task Concurrent_senders_never_interleave_frames()
    {
        var (a, b) = await PlainPairAsync();
        await using var _ = a;
        await using var __ = b;
        // 8 senders × 20 frames = 160 frames. Sender i sends 20000+i bytes of value i, so any
        // interleaving shows up as a wrong length or mixed bytes. The 1 << 20 (1,048,576) cap
        // admits every frame.
        var sends = Enumerable.Range(1, 8).Select(i => Task.Run(async () =>
        {
            for (var n = 0; n < 20; n++)
                await a.SendAsync(MessageType.ChatMessage, Enumerable.Repeat((byte)i, 20_000 + i).ToArray());
        })).ToArray();
        for (var n = 0; n < 160; n++)
        {
            var payload = (await b.ReceiveAsync(_ => 1 << 20, default))!.Value.Payload;
            Assert.Equal(20_000 + payload[0], payload.Length);
            Assert.True(payload.All(x => x == payload[0]));
        }
        await Task.WhenAll(sends);
    }

    [Fact]
    public async Task Gate_admits_a_join_once_and_rejects_a_replay_and_a_non_join()
    {
        using var listener = new PeerListener();
        listener.Start(0);
        var approvals = new PendingSessionApprovals();
        var gate = new PeerAdmissionGate(listener, approvals);
        var rejections = new List<PeerRejectReason>();
        gate.Rejected += r => { lock (rejections) rejections.Add(r.Reason); };
        var admitted = new List<AdmittedPeer>();
        // The gate runs in the background and is not awaited; admissions are seen through the
        // callback.
        _ = Task.Run(() => gate.RunAsync(p => { lock (admitted) admitted.Add(p); return Task.CompletedTask; }));

        Assert.True(approvals.TryIssue("oturum-1", "123456789", ConnectionPermissions.All, out var key));
        var join = MessagePackSerializer.Serialize(new SessionJoinMessage
        {
            DeviceId = "123456789", SessionId = "oturum-1", SessionKey = key
        }, MessagePackSerializerOptions.Standard);
        async Task DialAsync(MessageType type, byte[] payload)
        {
            var conn = await PeerListener.ConnectAsync("127.0.0.1", listener.Port, listener.CertificateSha256!);
            await conn.SendAsync(type, payload);
        }

        await DialAsync(MessageType.SessionJoin, join);
        await PeerLinkTests.WaitUntil(() => admitted.Count == 1);
        Assert.Equal("123456789", admitted[0].Approval.ViewerDeviceId);
        // The session key is cleared from the join handed on after admission.
        Assert.Null(admitted[0].Join.SessionKey);

        // The approval is consumed on first use, so the replay is UnknownSession. A chat frame
        // sent in place of a join is InvalidHandshake.
        await DialAsync(MessageType.SessionJoin, join);
        await DialAsync(MessageType.ChatMessage, [1, 2, 3]);
        await PeerLinkTests.WaitUntil(() => rejections.Count == 2);
        Assert.Contains(PeerRejectReason.UnknownSession, rejections);
        Assert.Contains(PeerRejectReason.InvalidHandshake, rejections);
        Assert.Single(admitted);
    }

    [Fact]
    public async Task Relay_refuses_an_unknown_token_with_a_relay_exception()
    {
        var ticket = new RelayTicketMessage
        {
            SessionId = Guid.NewGuid().ToString(), Url = server.Url.Replace("http", "ws") + RelayProtocol.Path,
            Token = RandomNumberGenerator.GetBytes(RelayProtocol.TokenSize), ExpiresInSeconds = 30, Role = RelayRole.Viewer
        };

        var ex = await Assert.ThrowsAsync<RelayException>(() =>
            RelayClient.ConnectAsync(ticket, TimeSpan.FromSeconds(10), default));
        Assert.Equal("Aktarıcı bileti geçersiz ya da kullanılmış", ex.Message);
    }
}
