using SkiaSharp;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// Text sources: measures and draws the text with Skia. FontSize is in pixels of a 1080-line
/// canvas, so the text keeps its share of the picture at every output height.
/// </summary>
public static class StudioCompositor
{
    private const double ReferenceHeight = 1080;
    private const uint BackgroundColor = 0x99000000;

    /// <summary>Pixel size of the text block (with its background padding), or null for empty text.</summary>
    public static (int Width, int Height)? MeasureText(StudioSource source, int canvasHeight)
    {
        if (string.IsNullOrWhiteSpace(source.Text) || canvasHeight <= 0) return null;
        using var font = CreatePaint(source, canvasHeight);
        var (width, height, _) = Layout(source, font);
        return (width, height);
    }

    /// <summary>The text block rendered to a premultiplied BGRA bitmap, or null for empty text.</summary>
    public static StudioBitmap? RenderText(StudioSource source, int canvasHeight)
    {
        if (string.IsNullOrWhiteSpace(source.Text) || canvasHeight <= 0) return null;
        using var font = CreatePaint(source, canvasHeight);
        var (width, height, pad) = Layout(source, font);
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var bitmap = new SKBitmap(info);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(source.TextBackground ? new SKColor(BackgroundColor) : SKColors.Transparent);
            StudioDocument.TryParseColor(source.TextColor, out var rgb);
            font.Color = new SKColor(0xFF000000 | (uint)rgb);
            var y = pad - font.FontMetrics.Ascent;
            foreach (var line in Lines(source))
            {
                canvas.DrawText(line, pad, y, font);
                y += font.FontSpacing;
            }
        }
        return new StudioBitmap(width, height, bitmap.Bytes, false);
    }

    private static SKPaint CreatePaint(StudioSource source, int canvasHeight) => new()
    {
        Typeface = SKTypeface.FromFamilyName(null, source.Bold ? SKFontStyle.Bold : SKFontStyle.Normal),
        TextSize = (float)Math.Max(1, source.FontSize * canvasHeight / ReferenceHeight),
        IsAntialias = true,
    };

    private static string[] Lines(StudioSource source) => source.Text.Replace("\r", "").Split('\n');

    private static (int Width, int Height, float Pad) Layout(StudioSource source, SKPaint font)
    {
        var lines = Lines(source);
        var pad = source.TextBackground ? font.TextSize * 0.3f : 0;
        var textWidth = lines.Max(l => font.MeasureText(l));
        return ((int)Math.Ceiling(textWidth + pad * 2), (int)Math.Ceiling(font.FontSpacing * lines.Length + pad * 2), pad);
    }
}
