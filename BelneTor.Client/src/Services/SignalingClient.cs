using MessagePack;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using BelneTor.Core.Protocol;

namespace BelneTor.Client.Services;

/// <summary>
/// The device's link to a signaling server: registers the device, answers connection requests
/// addressed to it, asks for connections to other devices and publishes where it listens. The
/// same instance connects again after <see cref="DisposeAsync"/>.
/// </summary>
public sealed class SignalingClient : IAsyncDisposable
{
    private HubConnection? _connection;
    private volatile bool _superseded;

    /// <summary>Null until the server has registered this device.</summary>
    public string? DeviceId { get; private set; }
    public bool RelayAvailable { get; private set; }
    /// <summary>The address the server sees this device at (for the port-mapping check).</summary>
    public string? ObservedAddress { get; private set; }
    public bool IsConnected => _connection?.State == HubConnectionState.Connected && DeviceId is not null;

    /// <summary>Exactly "Bağlı" once registered.</summary>
    public event Action<string>? StatusChanged;
    public event Func<ConnectRequestMessage, Task<ConnectResponseMessage>>? ConnectionRequested;
    public event Action<PeerRouteMessage>? PeerRouteReceived;
    public event Action<RelayTicketMessage>? RelayTicketReceived;
    public event Action<DeviceRegistrationResponse>? Registered;
    /// <summary>Another instance registered with this device's id and took the connection over.</summary>
    public event Action? Superseded;
    /// <summary>The link dropped without our own dispose and without being superseded.</summary>
    public event Action? ConnectionLost;
    public event Action<string>? SessionEnded;

    public async Task ConnectAsync(string serverUrl, string? preferredId, byte[] deviceSecret, CancellationToken ct = default)
    {
        await DisposeAsync().ConfigureAwait(false);
        _superseded = false;
        StatusChanged?.Invoke("Bağlanıyor...");

        var connection = new HubConnectionBuilder()
            .WithUrl(serverUrl.TrimEnd('/') + SignalingProtocol.HubPath)
            // Keyed objects and numeric enums, as the server reads them.
            .AddMessagePackProtocol(o => o.SerializerOptions =
                MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData))
            .Build();

        // The host's answer is awaited by the server inside RequestConnect (a client result).
        connection.On<ConnectRequestMessage, ConnectResponseMessage?>("ConnectionRequested", async request =>
            ConnectionRequested is { } handler
                ? await handler(request).ConfigureAwait(false)
                : new ConnectResponseMessage { Accepted = false });
        connection.On<PeerRouteMessage>(SignalingProtocol.PeerRouteEvent, route => PeerRouteReceived?.Invoke(route));
        connection.On<RelayTicketMessage>(SignalingProtocol.RelayTicketEvent, ticket => RelayTicketReceived?.Invoke(ticket));
        connection.On<string>("SessionEnded", sessionId => SessionEnded?.Invoke(sessionId));
        connection.On(SignalingProtocol.SupersededEvent, () =>
        {
            _superseded = true;
            StatusChanged?.Invoke("Başka bir pencerede açık");
            Superseded?.Invoke();
        });
        connection.Closed += _ =>
        {
            // Our own dispose has already let go of this connection; a superseded one must not
            // reconnect and take the id back.
            if (!ReferenceEquals(_connection, connection) || _superseded)
                return Task.CompletedTask;
            StatusChanged?.Invoke("Bağlantı koptu");
            ConnectionLost?.Invoke();
            return Task.CompletedTask;
        };

        _connection = connection;
        await connection.StartAsync(ct).ConfigureAwait(false);
        var response = await connection.InvokeAsync<DeviceRegistrationResponse>(SignalingProtocol.RegisterDeviceMethod,
            new DeviceRegistrationRequest
            {
                ProtocolVersion = SignalingProtocol.Version,
                PreferredId = preferredId,
                DeviceSecret = deviceSecret
            }, ct).ConfigureAwait(false);
        if (!response.Success)
            throw new InvalidOperationException(response.Error switch
            {
                RegistrationErrors.InvalidRequest => "Sunucu kayıt isteğini geçersiz buldu",
                RegistrationErrors.LegacyRegistrationDisabled => "Sunucu bu sürümle kayda izin vermiyor",
                RegistrationErrors.RateLimited => "Çok fazla kayıt denemesi; biraz sonra tekrar deneyin",
                RegistrationErrors.RegistryFull => "Sunucu dolu; daha sonra tekrar deneyin",
                _ => "Sunucu kaydı reddetti"
            });

        DeviceId = response.DeviceId;
        RelayAvailable = response.RelayAvailable;
        ObservedAddress = response.ObservedAddress;
        Registered?.Invoke(response);
        StatusChanged?.Invoke("Bağlı");
    }

    /// <summary>Asks the server to connect this device to another; returns the host's answer.</summary>
    public Task<ConnectResponseMessage> RequestConnectAsync(string targetDeviceId, string? password = null)
    {
        var connection = _connection ?? throw new InvalidOperationException("Sunucuya bağlı değil");
        return connection.InvokeAsync<ConnectResponseMessage>("RequestConnect", new ConnectRequestMessage
        {
            TargetDeviceId = targetDeviceId,
            Password = password,
            RequestedPermissions = ConnectionPermissions.All
        });
    }

    /// <summary>Tells the server where this device listens; false when it refused the advertisement.</summary>
    public Task<bool> PublishEndpointsAsync(EndpointAdvertisement advertisement)
    {
        var connection = _connection ?? throw new InvalidOperationException("Sunucuya bağlı değil");
        return connection.InvokeAsync<bool>(SignalingProtocol.PublishEndpointsMethod, advertisement);
    }

    public async ValueTask DisposeAsync()
    {
        var connection = Interlocked.Exchange(ref _connection, null);
        if (connection is null) return;
        DeviceId = null;
        await connection.DisposeAsync().ConfigureAwait(false);
    }
}
