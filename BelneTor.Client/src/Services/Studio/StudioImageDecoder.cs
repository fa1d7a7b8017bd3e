using SkiaSharp;

namespace BelneTor.Client.Services.Studio;

/// <summary>Image sources: PNG, JPEG, BMP and GIF files decoded with Skia.</summary>
public static class StudioImageDecoder
{
    public static readonly IReadOnlyList<string> Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif"];

    /// <summary>Null when the file cannot be read or is not a picture.</summary>
    public static StudioBitmap? Decode(string path)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec == null) return null;
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var bitmap = SKBitmap.Decode(codec, info);
            if (bitmap == null) return null;
            var pixels = bitmap.Bytes;
            var opaque = true;
            for (int i = 3; i < pixels.Length && opaque; i += 4) opaque = pixels[i] == 255;
            return new StudioBitmap(info.Width, info.Height, pixels, opaque);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Reads only the header: the picture's size, without decoding the pixels.</summary>
    public static bool TryReadHeader(byte[] bytes, out int width, out int height)
    {
        width = height = 0;
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec == null) return false;
        (width, height) = (codec.Info.Width, codec.Info.Height);
        return true;
    }
}
