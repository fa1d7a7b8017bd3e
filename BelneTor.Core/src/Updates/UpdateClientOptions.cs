using System.Net.Http;

namespace BelneTor.Core.Updates;

/// <summary>
/// Güncelleme istemcisi ayarları.
/// </summary>
public sealed record UpdateClientOptions
{
    /// <summary>The site's origin, with no trailing slash; download addresses are built under it.</summary>
    public string SiteOrigin { get; init; } = "https://service.example";

    /// <summary>Derived from <see cref="SiteOrigin"/>; the trailing slash makes relative paths resolve under /api/.</summary>
    public Uri ApiBase => new(SiteOrigin + "/api/");

    public string PublicKeyPem { get; init; } = UpdateClient.ProductionPublicKeyPem;
    public string? DataDirectory { get; init; }
    public HttpMessageHandler? Handler { get; init; }
    public string CurrentVersion { get; init; } = AppInfo.Version;
    public string? Channel { get; init; } = UpdateClient.ChannelStable;
    public TimeProvider Time { get; init; } = TimeProvider.System;
}
