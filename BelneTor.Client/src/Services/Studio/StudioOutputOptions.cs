/*
 * Immutable settings record for one studio output; the required members must be set when the
 * record is created, while audio bitrate, auto-reconnect and the reconnect attempt limit default
 * to 160, true and 20.
 */
using System.Collections.Generic;

namespace BelneTor.Client.Services.Studio;

public sealed record StudioOutputOptions
{
    public required StudioOutputKind Kind { get; init; }

    public required string Target { get; init; }

    public string? Secret { get; init; }

    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int Fps { get; init; }

    public required IReadOnlyList<string> VideoCodecArgs { get; init; }

    public int AudioBitrateKbps { get; init; } = 160;

    /// <summary>
    /// Left unset, this stays zero.
    /// </summary>
    public double VideoDelaySeconds { get; init; }

    public bool AutoReconnect { get; init; } = true;

    public int MaxReconnectAttempts { get; init; } = 20;

    public string? FfmpegPath { get; init; }
}
