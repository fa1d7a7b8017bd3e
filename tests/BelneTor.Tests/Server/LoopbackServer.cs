using BelneTor.Core.Protocol;
using BelneTor.Server;
using MessagePack;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BelneTor.Tests.Server;

/// <summary>The server as its composition builds it, on 127.0.0.1 with a port the system picks.</summary>
internal sealed class LoopbackServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly List<HubConnection> _connections = [];

    private LoopbackServer(WebApplication app) => _app = app;

    public string Url { get; private set; } = "";
    public IServiceProvider Services => _app.Services;

    public static async Task<LoopbackServer> StartAsync(params (string Key, string Value)[] settings)
    {
        // Port 0 lets the system choose. app.Urls holds the real port only after StartAsync.
        var app = BelneTorServer.Build(["--urls", "http://127.0.0.1:0"], builder =>
        {
            // Keeps server logging out of test output.
            builder.Logging.ClearProviders();
            // Lets a test set any key by its configuration path, such as
            // Relay:TokenLifetimeSeconds.
            builder.Configuration.AddInMemoryCollection(settings.Select(s => KeyValuePair.Create(s.Key, (string?)s.Value)));
        });
        var server = new LoopbackServer(app);
        await app.StartAsync();
        server.Url = app.Urls.Single();
        return server;
    }

    public T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    /// <summary>A started hub connection speaking MessagePack, as the client does.</summary>
    public async Task<HubConnection> ConnectAsync(Action<HubConnection>? handlers = null)
    {
        var connection = new HubConnectionBuilder()
            .WithUrl(Url + SignalingProtocol.HubPath)
            .AddMessagePackProtocol(o => o.SerializerOptions =
                MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData))
            .Build();
        // Handlers go on before StartAsync, so no event sent right after connecting is missed.
        handlers?.Invoke(connection);
        // Kept so DisposeAsync can close every connection before the server stops.
        _connections.Add(connection);
        await connection.StartAsync();
        return connection;
    }

    /// <summary>Connects and registers; returns the connection and the response.</summary>
    public async Task<(HubConnection Connection, DeviceRegistrationResponse Response)> RegisterAsync(
        byte[]? secret = null, string? preferredId = null, Action<HubConnection>? handlers = null)
    {
        var connection = await ConnectAsync(handlers);
        var response = await connection.InvokeAsync<DeviceRegistrationResponse>(SignalingProtocol.RegisterDeviceMethod,
            new DeviceRegistrationRequest { PreferredId = preferredId, DeviceSecret = secret ?? Secret(1) });
        return (connection, response);
    }

    /// <summary>
    /// Each fill byte gives a distinct secret of the protocol's size.
    /// </summary>
    public static byte[] Secret(byte fill) => Enumerable.Repeat(fill, SignalingProtocol.DeviceSecretSize).ToArray();

    public async ValueTask DisposeAsync()
    {
        // Connections close first, so stopping the app does not wait on open hub links.
        foreach (var connection in _connections)
            await connection.DisposeAsync();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
