using System.Net.WebSockets;
using BelneTor.Core.Protocol;
using BelneTor.Server.Relay;
using Xunit;

namespace BelneTor.Tests.Server;

public class RelayTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    [Fact]
    public async Task Two_tickets_pair_and_bytes_pass_both_ways()
    {
        await using var server = await LoopbackServer.StartAsync();
        // One token per side of the same session.
        var pair = server.Get<RelayTicketStore>().TryIssuePair("session-1", "111111111", "222222222")!;

        using var host = await DialAsync(server, pair.HostToken);
        using var viewer = await DialAsync(server, pair.ViewerToken);
        // Each side receives the paired message once both are connected.
        Assert.Equal(RelayProtocol.PairedMessage, (await ReceiveAsync(host)).Text);
        Assert.Equal(RelayProtocol.PairedMessage, (await ReceiveAsync(viewer)).Text);

        await host.SendAsync(new byte[] { 1, 2, 3 }, WebSocketMessageType.Binary, true, default);
        Assert.Equal(new byte[] { 1, 2, 3 }, (await ReceiveAsync(viewer)).Bytes);
        await viewer.SendAsync(new byte[] { 4, 5 }, WebSocketMessageType.Binary, true, default);
        Assert.Equal(new byte[] { 4, 5 }, (await ReceiveAsync(host)).Bytes);
    }

    [Fact]
    public async Task Used_or_wrong_token_is_refused_with_401()
    {
        await using var server = await LoopbackServer.StartAsync();
        var pair = server.Get<RelayTicketStore>().TryIssuePair("session-1", "111111111", "222222222")!;
        using var host = await DialAsync(server, pair.HostToken);

        // The host's token was spent by its live dial, so a second use is refused.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, await RefusalAsync(server, pair.HostToken));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, await RefusalAsync(server, new byte[32]));
    }

    private static async Task<System.Net.HttpStatusCode> RefusalAsync(LoopbackServer server, byte[] token)
    {
        using var socket = new ClientWebSocket();
        // Without this, HttpStatusCode is not filled in after the failed handshake.
        socket.Options.CollectHttpResponseDetails = true;
        await Assert.ThrowsAsync<WebSocketException>(() => DialAsync(server, token, socket));
        return socket.HttpStatusCode;
    }

    [Fact]
    public async Task A_lone_side_is_closed_when_its_peer_never_comes()
    {
        // A lifetime of 5 s is accepted (1 s fails validation), and the close arrives well inside
        // the 15 s receive timeout.
        await using var server = await LoopbackServer.StartAsync(("Relay:TokenLifetimeSeconds", "5"));
        var pair = server.Get<RelayTicketStore>().TryIssuePair("session-1", "111111111", "222222222")!;
        using var host = await DialAsync(server, pair.HostToken);

        var closed = await ReceiveAsync(host);

        Assert.Equal(WebSocketMessageType.Close, closed.Type);
        Assert.Equal(RelayProtocol.ClosePeerTimeout, (int)host.CloseStatus!);
    }

    private static async Task<ClientWebSocket> DialAsync(LoopbackServer server, byte[] token, ClientWebSocket? socket = null)
    {
        socket ??= new ClientWebSocket();
        socket.Options.AddSubProtocol(RelayProtocol.SubProtocol);
        // The token travels Base64-encoded under the relay's own scheme, and the subprotocol must
        // match as well.
        socket.Options.SetRequestHeader("Authorization", $"{RelayProtocol.AuthorizationScheme} {Convert.ToBase64String(token)}");
        using var timeout = new CancellationTokenSource(Wait);
        await socket.ConnectAsync(new Uri(server.Url.Replace("http", "ws") + RelayProtocol.Path), timeout.Token);
        return socket;
    }

    private static async Task<(WebSocketMessageType Type, byte[] Bytes, string Text)> ReceiveAsync(ClientWebSocket socket)
    {
        // One receive is taken as one whole message. Test messages fit in 1024 bytes.
        var buffer = new byte[1024];
        using var timeout = new CancellationTokenSource(Wait);
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        var bytes = buffer[..result.Count];
        return (result.MessageType, bytes, System.Text.Encoding.UTF8.GetString(bytes));
    }
}
