using System.Net;
using System.Net.Sockets;
using BelneTor.Core.Models;
using BelneTor.Core.Services;
using Xunit;

namespace BelneTor.Tests.Core;

/// <summary>No answer here is ever adopted: the stand-ins refuse, sign with a key the client does not hold, or are not there.</summary>
public class LicenseClientTests : IDisposable
{
    private const string DeviceId = "123456789";
    private readonly TestSigner _clientKey = new();
    private readonly string _dir = Path.Combine(TempHome.Root, "license-" + Guid.NewGuid().ToString("N"));

    private LicenseClient Client(HttpMessageHandler? handler, Uri? apiBase = null) => new(new LicenseClientOptions
    {
        ApiBase = apiBase ?? new Uri("https://licence.test/api/"),
        PublicKeyPem = _clientKey.PublicKeyPem,
        DataDirectory = _dir,
        Handler = handler,
        HwidProvider = () => "HWID",
    });

    /// <summary>A trial-ended answer: adopting it would be visible as AccountRequired.</summary>
    private static string AccountRequiredAnswer() =>
        $$"""{"valid":true,"plan":"free","accountRequired":true,"deviceId":"{{DeviceId}}","hwid":"HWID","issuedAtUtc":"{{DateTime.UtcNow:O}}"}""";

    [Fact]
    public async Task Refusing_service_gives_the_free_plan_and_the_link_flow_reports_it()
    {
        var refusing = new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.Forbidden));
        using var client = Client(refusing);

        var info = await client.RefreshAsync(DeviceId);
        Assert.Equal(("free", true, false), (info.Plan, info.Valid, info.AccountRequired));
        Assert.Same(info, client.Current);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartDeviceLinkAsync(DeviceId, CancellationToken.None));
        Assert.False(string.IsNullOrWhiteSpace(ex.Message));
        Assert.False(client.HasAccount);
        Assert.Equal("free", (await client.UnlinkAsync(DeviceId)).Plan);
        Assert.All(refusing.Requests, r => Assert.Equal("licence.test", r.RequestUri!.Host));
    }

    [Fact]
    public async Task Unsigned_or_wrongly_signed_answer_is_not_adopted()
    {
        using var otherKey = new TestSigner();
        foreach (var answer in new Func<HttpResponseMessage>[]
        {
            () => TestSigner.Unsigned(AccountRequiredAnswer()),
            () => otherKey.Signed(AccountRequiredAnswer()),
        })
        {
            using var client = Client(new StubHandler(_ => answer()));
            var info = await client.RefreshAsync(DeviceId);
            Assert.False(info.AccountRequired);
            Assert.Equal("free", info.Plan);
        }
    }

    [Fact]
    public async Task Link_wait_keeps_polling_while_pending_and_reports_a_refusal()
    {
        var errors = new Queue<string>(["authorization_pending", "slow_down", "access_denied"]);
        var handler = new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.BadRequest)
        {
            Content = new StringContent($$"""{"error":"{{errors.Dequeue()}}"}"""),
        });
        using var client = new LicenseClient(new LicenseClientOptions
        {
            ApiBase = new Uri("https://licence.test/api/"),
            PublicKeyPem = _clientKey.PublicKeyPem,
            DataDirectory = _dir,
            Handler = handler,
            SlowDownStep = TimeSpan.FromMilliseconds(1),
        });
        var ticket = new DeviceLinkTicket("ABCD-EFGH", "device-code", new Uri("https://licence.test/bagla"),
            DateTimeOffset.UtcNow.AddMinutes(10), TimeSpan.FromMilliseconds(1));

        var result = await client.WaitForDeviceLinkAsync(ticket, DeviceId, CancellationToken.None);

        Assert.Equal(DeviceLinkStatus.Denied, result.Status);
        Assert.Equal(3, handler.Requests.Count);
        Assert.False(client.HasAccount);
    }

    [Fact]
    public async Task Unreachable_service_gives_the_free_plan()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var client = Client(null, new Uri($"http://127.0.0.1:{port}/api/"));

        var info = await client.RefreshAsync(DeviceId);

        Assert.Equal(("free", true), (info.Plan, info.Valid));
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.StartDeviceLinkAsync(DeviceId, CancellationToken.None));
    }

    public void Dispose() => _clientKey.Dispose();
}
