namespace BelneTor.Client.Services;

/// <summary>A clipboard image as PNG bytes, with its pixel size.</summary>
public sealed record ClipboardImage(byte[] Png, int Width, int Height);
