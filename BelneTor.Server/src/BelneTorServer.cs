using System.Net;
using MessagePack;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using BelneTor.Core.Protocol;
using BelneTor.Server.Configuration;
using BelneTor.Server.Hubs;
using BelneTor.Server.Relay;
using BelneTor.Server.Services;

namespace BelneTor.Server;

/// <summary>
/// The server's composition: services, options and pipeline. The server's own Program and the
/// client's embedded server both build the same application through it.
/// </summary>
public static class BelneTorServer
{
    /// <summary>
    /// Builds the whole server. <paramref name="args" /> are the usual host arguments
    /// (for example <c>--urls http://127.0.0.1:5050</c>); <paramref name="configure" /> may add
    /// configuration or services before the server's own are registered.
    /// </summary>
    public static WebApplication Build(string[] args, Action<WebApplicationBuilder>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // appsettings.json is read from beside the program, wherever it is started from.
            ContentRootPath = AppContext.BaseDirectory,
        });
        configure?.Invoke(builder);
        builder.Services.AddBelneTorServer(builder.Configuration);
        var app = builder.Build();
        app.MapBelneTorServer();
        return app;
    }

    public static IServiceCollection AddBelneTorServer(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddOptions<SignalingOptions>().Bind(configuration.GetSection(SignalingOptions.SectionName))
            .ValidateDataAnnotations().ValidateOnStart();
        services.AddOptions<RelayOptions>().Bind(configuration.GetSection(RelayOptions.SectionName))
            .ValidateDataAnnotations().ValidateOnStart();
        services.AddOptions<EdgeOptions>().Bind(configuration.GetSection(EdgeOptions.SectionName))
            .ValidateDataAnnotations().ValidateOnStart();

        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<DeviceRegistry>();
        services.AddSingleton<SessionManager>();

        // The hub treats a missing coordinator as "no relay", so the relay's switch is whether
        // its classes are registered at all.
        if (configuration.GetSection(RelayOptions.SectionName).Get<RelayOptions>()?.Enabled ?? true)
        {
            services.AddSingleton<RelayTicketStore>();
            services.AddSingleton<RelayBroker>();
            services.AddSingleton<RelayEndpoint>();
            services.AddSingleton<RelayCoordinator>();
        }

        services.AddHostedService<ServerHousekeeping>();

        // RequestConnect awaits the host's answer (a client result) inside a hub method, which
        // needs at least two parallel invocations per client.
        services.AddSignalR(o => o.MaximumParallelInvocationsPerClient = 2)
            .AddMessagePackProtocol(o => o.SerializerOptions =
                MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData));

        services.AddCors();
        services.AddOptions<CorsOptions>().Configure<IOptions<EdgeOptions>>((cors, edge) =>
            cors.AddDefaultPolicy(policy => policy.WithOrigins([.. edge.Value.AllowedOrigins])
                .AllowAnyHeader().AllowAnyMethod().AllowCredentials()));
        services.AddOptions<WebSocketOptions>().Configure<IOptions<EdgeOptions>>((sockets, edge) =>
        {
            foreach (var origin in edge.Value.AllowedOrigins)
                sockets.AllowedOrigins.Add(origin);
        });
        services.AddOptions<ForwardedHeadersOptions>().Configure<IOptions<EdgeOptions>>((forwarded, edge) =>
        {
            forwarded.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
            foreach (var proxy in edge.Value.TrustedProxies)
            {
                if (proxy.Contains('/'))
                    forwarded.KnownIPNetworks.Add(System.Net.IPNetwork.Parse(proxy));
                else
                    forwarded.KnownProxies.Add(IPAddress.Parse(proxy));
            }
        });
        services.AddOptions<KestrelServerOptions>().Configure<IOptions<EdgeOptions>>((kestrel, edge) =>
        {
            kestrel.Limits.MaxConcurrentConnections = edge.Value.MaxConcurrentConnections;
            kestrel.Limits.MaxConcurrentUpgradedConnections = edge.Value.MaxConcurrentUpgradedConnections;
        });
        return services;
    }

    public static WebApplication MapBelneTorServer(this WebApplication app)
    {
        // First, so the client address and scheme seen below are the forwarded ones.
        app.UseForwardedHeaders();
        app.UseCors();
        app.UseWebSockets();
        app.MapHub<SignalingHub>(SignalingProtocol.HubPath);
        if (app.Services.GetService<RelayEndpoint>() is { } relay)
            app.Map(RelayProtocol.Path, (RequestDelegate)relay.InvokeAsync);
        return app;
    }
}
