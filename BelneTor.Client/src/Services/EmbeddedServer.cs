using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BelneTor.Server;

namespace BelneTor.Client.Services;

/// <summary>
/// The signaling server and relay, hosted in this process for --local-server. It is the server's
/// own composition, listening on the local development address.
/// </summary>
public sealed class EmbeddedServer(string url = OfficialServers.LocalDevelopment) : IAsyncDisposable
{
    private WebApplication? _app;

    /// <summary>The bound address once started (the real port when started on port 0).</summary>
    public string? Address => _app?.Urls.FirstOrDefault();

    public async Task StartAsync()
    {
        if (_app is not null) return;
        var app = BelneTorServer.Build(["--urls", url], builder =>
        {
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            // The desktop app owns the process: a termination signal ends it, not just the server.
            builder.Services.AddSingleton<IHostLifetime, DesktopOwnedLifetime>();
        });
        try
        {
            await app.StartAsync().ConfigureAwait(false);
        }
        catch
        {
            await app.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        _app = app;
    }

    private sealed class DesktopOwnedLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        var app = Interlocked.Exchange(ref _app, null);
        if (app is null) return;
        await app.StopAsync().ConfigureAwait(false);
        await app.DisposeAsync().ConfigureAwait(false);
    }
}
