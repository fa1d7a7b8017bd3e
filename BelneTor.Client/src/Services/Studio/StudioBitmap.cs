namespace BelneTor.Client.Services.Studio;

/// <summary>
/// A decoded picture: BGRA premultiplied rows of Width pixels, as BgraOps.Draw takes them.
/// Opaque = every alpha is 255, so drawing may copy rows.
/// </summary>
public sealed record StudioBitmap(int Width, int Height, byte[] Pixels, bool Opaque);
