using System.Runtime.InteropServices;
using BelneTor.Client.Services.Studio;
using SkiaSharp;
using Xunit;

namespace BelneTor.Tests.Studio;

public class StudioEngineTests
{
    /// <summary>
    /// Capture always throws, so only image and text sources can be composed; a monitor or window
    /// source would fail the test.
    /// </summary>
    private static StudioEngine NewEngine(StudioDocument document) => new(new StudioEngineOptions
    {
        Width = 320, Height = 180, Fps = 30,
        CaptureFactory = _ => throw new InvalidOperationException("no capture in this test"),
        ImageDecoder = path => StudioImageDecoder.Decode(path)!,
        MonitorProvider = () => [],
        FfmpegPath = () => null,
    }, new StudioAudioMixer(), document);

    private static byte[] Preview(StudioEngine engine)
    {
        // Four bytes per pixel with a stride of exactly width × 4, so rows carry no padding.
        var bytes = new byte[engine.PreviewWidth * engine.PreviewHeight * 4];
        // Pinned so the array cannot move while the engine writes through the raw address.
        var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try { engine.CopyPreview(handle.AddrOfPinnedObject(), engine.PreviewWidth * 4); }
        finally { handle.Free(); }
        return bytes;
    }

    private static (int B, int G, int R) Pixel(StudioEngine engine, byte[] preview, double nx, double ny)
    {
        // Normalised coordinates to a byte offset. On a 320×180 preview, (0.25, 0.25) is row 45,
        // column 80, offset (45 × 320 + 80) × 4 = 57920. Bytes are read as B, G, R.
        int i = ((int)(ny * engine.PreviewHeight) * engine.PreviewWidth + (int)(nx * engine.PreviewWidth)) * 4;
        return (preview[i], preview[i + 1], preview[i + 2]);
    }

    private static void WaitFor(Func<bool> condition)
    {
        // A ten-second deadline turns a stuck condition into a failed assert instead of a hung
        // test run.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(20);
        }
    }

    [Fact]
    public async Task Image_and_text_are_composed_at_their_places_and_a_fade_switch_changes_the_program()
    {
        var image = Path.Combine(Path.GetTempPath(), $"studio-red-{Guid.NewGuid():N}.png");
        using (var bitmap = new SKBitmap(64, 64))
        {
            bitmap.Erase(SKColors.Red);
            using var file = File.OpenWrite(image);
            bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
        }
        try
        {
            var main = new StudioScene { Name = "Ana" };
            main.Sources.Add(new StudioSource { Kind = StudioSourceKind.Image, ImagePath = image, X = 0, Y = 0, Width = 0.5, Height = 0.5, KeepAspect = false });
            main.Sources.Add(new StudioSource { Kind = StudioSourceKind.Text, Text = "█████", TextColor = "#00FF00", TextBackground = false, FontSize = 300, X = 0.5, Y = 0.5, Width = 0.5, Height = 0.5, KeepAspect = false });
            var empty = new StudioScene { Name = "Boş" };
            var document = new StudioDocument { Scenes = [main, empty], Transition = StudioTransitionKind.Fade, TransitionMs = 1500 }.Normalize();

            using var engine = NewEngine(document.Clone());
            string? program = null;
            engine.ProgramChanged += id => program = id;
            engine.Start();
            // Several preview updates must pass so the image has been decoded and drawn, not just
            // the first empty frame.
            WaitFor(() => engine.PreviewVersion > 3);
            var preview = Preview(engine);
            Assert.Equal((0, 0, 255), Pixel(engine, preview, 0.25, 0.25));
            // The top-right quarter holds no source, so it stays black.
            Assert.Equal((0, 0, 0), Pixel(engine, preview, 0.75, 0.25));
            // Glyph placement depends on the font, so a row of points is scanned rather than one
            // exact pixel.
            Assert.True(Enumerable.Range(0, 20).Any(i => Pixel(engine, preview, 0.5 + i / 40.0, 0.75).G > 200),
                "no green text in the lower right quarter");
            // The eyedropper reads the source's own colour, and nothing outside it.
            Assert.Equal(0xFF0000, await engine.SampleSourceColorAsync(main.Sources[0].Id, 0.2, 0.2));
            Assert.Null(await engine.SampleSourceColorAsync(main.Sources[0].Id, 0.8, 0.2));

            engine.SwitchTo(empty.Id);
            Assert.Equal(empty.Id, program);
            var seen = new List<int>();
            WaitFor(() =>
            {
                var red = Pixel(engine, Preview(engine), 0.25, 0.25).R;
                seen.Add(red);
                return red == 0;
            });
            // A red value between the extremes proves the switch blended through a mixed frame
            // over the 1500 ms fade instead of cutting.
            Assert.Contains(seen, r => r is > 20 and < 235);
        }
        finally
        {
            File.Delete(image);
        }
    }
}
