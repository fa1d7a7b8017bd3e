/*
 * Holds the license client's settings as an immutable record with defaults, so a caller sets only
 * what differs through an initializer or a with expression. The HTTP handler, the hardware-ID
 * source and the clock can each be replaced.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using BelneTor.Core.Models;

namespace BelneTor.Core.Services;

/// <summary>
/// Lisans istemcisi ayarları.
/// </summary>
public sealed record LicenseClientOptions
{
    public Uri ApiBase { get; init; } = new("https://service.example/api/");
    public Uri SiteBase { get; init; } = new("https://service.example/");
    public string? PublicKeyPem { get; init; } = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEL5zvzKqKYQrEMOd0udetx40jtWiW
        218/vpQs0lxrLL8kz7rjnBICMVN8uBrvSUvRgFSQ88FUGkbX04oscy+Hcg==
        -----END PUBLIC KEY-----
        """;
    public string? DataDirectory { get; init; }
    public HttpMessageHandler? Handler { get; init; }
    /// <summary>
    /// This defaults to a method group, so the ID is computed each time the delegate is invoked,
    /// not when the options are built.
    /// </summary>
    public Func<string> HwidProvider { get; init; } = Security.HwidGenerator.GetHwid;
    public TimeProvider Time { get; init; } = TimeProvider.System;
    public string AppVersion { get; init; } = AppInfo.Version;
    public TimeSpan SlowDownStep { get; init; } = TimeSpan.FromSeconds(5);
}
