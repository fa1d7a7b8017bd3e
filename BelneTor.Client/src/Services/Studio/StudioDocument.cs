using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// One source in a studio scene.
/// </summary>
public sealed class StudioSource
{
    public string Id { get; set; } = StudioDocument.NewId();

    public StudioSourceKind Kind { get; set; }

    public string Name { get; set; } = "";

    public bool Visible { get; set; } = true;

    // Normalized rectangles: (X,Y) is the top-left corner as a fraction of the output, may go
    // negative; Width/Height are sizes.
    public double X { get; set; }

    public double Y { get; set; }

    public double Width { get; set; } = 1;

    public double Height { get; set; } = 1;

    public double Opacity { get; set; } = 1;

    public bool KeepAspect { get; set; } = true;

    /// <summary>Crop to fill the rectangle instead of fitting inside it.</summary>
    public bool CropToFill { get; set; }

    /// <summary>Monitor index for monitor sources.</summary>
    public int MonitorIndex { get; set; }

    public bool Bold { get; set; }

    public bool VideoAudio { get; set; }

    public bool ChromaKey { get; set; }

    /// <summary>Window sources: window title to match.</summary>
    public string WindowTitle { get; set; } = "";

    /// <summary>Window sources: process name to match.</summary>
    public string WindowProcess { get; set; } = "";

    public bool ShowCursor { get; set; } = true;

    /// <summary>Image sources: image file path.</summary>
    public string ImagePath { get; set; } = "";

    /// <summary>Text sources.</summary>
    public string Text { get; set; } = "";

    /// <summary>Text sources: font size.</summary>
    public int FontSize { get; set; } = 48;

    /// <summary>Text sources: "#RRGGBB".</summary>
    public string TextColor { get; set; } = "#FFFFFF";

    /// <summary>Text sources: background behind the text.</summary>
    public bool TextBackground { get; set; } = true;

    /// <summary>Video sources: media file path.</summary>
    public string VideoPath { get; set; } = "";

    /// <summary>Video sources: restart at the end.</summary>
    public bool VideoLoop { get; set; } = true;

    /// <summary>Chroma key colour "#RRGGBB".</summary>
    public string ChromaColor { get; set; } = "#00FF00";

    /// <summary>Chroma key similarity out of 1000.</summary>
    public int ChromaSimilarity { get; set; } = 400;

    /// <summary>Chroma key smoothness out of 1000.</summary>
    public int ChromaSmoothness { get; set; } = 80;

    /// <summary>Chroma key spill suppression out of 1000.</summary>
    public int ChromaSpill { get; set; } = 100;

    /// <summary>Copy of this source.</summary>
    public StudioSource Clone() => (StudioSource)MemberwiseClone();
}

/// <summary>
/// One scene: an ordered source list.
/// </summary>
public sealed class StudioScene
{
    public string Id { get; set; } = StudioDocument.NewId();

    public string Name { get; set; } = "";

    public List<StudioSource> Sources { get; set; } = new();

    /// <summary>
    /// The source list and each source are copied, so edits to the clone do not reach this scene.
    /// </summary>
    public StudioScene Clone() => new()
    {
        Id = Id,
        Name = Name,
        Sources = Sources.Select(s => s.Clone()).ToList(),
    };
}

/// <summary>
/// The studio document with limit-and-filter normalization.
/// </summary>
public sealed class StudioDocument
{
    public const int MaxScenes = 50;
    public const int MaxSourcesPerScene = 30;
    public const int MaxNameLength = 64;
    public const int MaxTextLength = 500;
    public const int MaxPathLength = 260;
    public const int MinTransitionMs = 50;
    public const int MaxTransitionMs = 5000;

    public int Version { get; set; } = 1;

    public List<StudioScene> Scenes { get; set; } = new();

    public string? ActiveSceneId { get; set; }

    public StudioTransitionKind Transition { get; set; } = StudioTransitionKind.Fade;

    public int TransitionMs { get; set; } = 300;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. That passes UniqueId's length and
    /// letter-or-digit checks.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N");

    public StudioDocument Clone() => new()
    {
        Version = Version,
        Scenes = Scenes.Select(s => s.Clone()).ToList(),
        ActiveSceneId = ActiveSceneId,
        Transition = Transition,
        TransitionMs = TransitionMs,
    };

    public StudioScene? FindScene(string? id)
        => id is null ? null : Scenes.FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// A fresh document with one scene holding the first monitor
    /// </summary>
    public static StudioDocument CreateDefault()
    {
        StudioDocument document = new StudioDocument
        {
            Scenes = new List<StudioScene>
            {
                new StudioScene
                {
                    Name = "Sahne 1",
                    Sources = new List<StudioSource>
                    {
                        new StudioSource { Name = "Ekran 1", Kind = StudioSourceKind.Monitor },
                    },
                },
            },
        };
        // Normalizing sets ActiveSceneId and applies the same rules a loaded file gets.
        return document.Normalize();
    }

    /// <summary>
    /// Applies the limit-and-filter rules in place and returns
    /// this. Missing scenes become one empty scene; an invalid active id snaps to the first
    /// scene; every field is clamped to its range.
    /// </summary>
    public StudioDocument Normalize()
    {
        Scenes ??= new List<StudioScene>();
        // Trimming runs before null entries are removed, so nulls count toward MaxScenes. For
        // sources, nulls are removed first.
        if (Scenes.Count > MaxScenes)
        {
            Scenes.RemoveRange(MaxScenes, Scenes.Count - MaxScenes);
        }
        Scenes.RemoveAll(s => s is null);
        // One set serves scenes and sources alike, so no id repeats anywhere in the document. The
        // first holder keeps a duplicated id, and later ones get fresh ids.
        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < Scenes.Count; i++)
        {
            StudioScene scene = Scenes[i];
            scene.Id = UniqueId(scene.Id, usedIds);
            // The fallback number is the scene's position after trimming.
            scene.Name = CleanName(scene.Name, $"Sahne {i + 1}");
            scene.Sources ??= new List<StudioSource>();
            scene.Sources.RemoveAll(s => s is null);
            if (scene.Sources.Count > MaxSourcesPerScene)
            {
                scene.Sources.RemoveRange(MaxSourcesPerScene, scene.Sources.Count - MaxSourcesPerScene);
            }
            foreach (StudioSource source in scene.Sources)
            {
                source.Id = UniqueId(source.Id, usedIds);
                // Kind is fixed before the name so that the fallback name matches the final kind.
                if (!Enum.IsDefined(source.Kind))
                {
                    source.Kind = StudioSourceKind.Monitor;
                }
                source.Name = CleanName(source.Name, DefaultSourceName(source.Kind));
                source.X = Clamp(source.X, -1, 2, 0);
                source.Y = Clamp(source.Y, -1, 2, 0);
                source.Width = Clamp(source.Width, 0.01, 4, 1);
                source.Height = Clamp(source.Height, 0.01, 4, 1);
                source.Opacity = Clamp(source.Opacity, 0, 1, 1);
                source.MonitorIndex = Math.Clamp(source.MonitorIndex, 0, 15);
                source.WindowTitle = Truncate(source.WindowTitle, 256);
                source.WindowProcess = Truncate(source.WindowProcess, 128);
                source.ImagePath = Truncate(source.ImagePath, MaxPathLength);
                source.Text = Truncate(source.Text, MaxTextLength);
                source.FontSize = Math.Clamp(source.FontSize, 8, 400);
                // TextColor keeps its original letter case, while ChromaColor is stored in upper
                // case.
                source.TextColor = TryParseColor(source.TextColor, out _) ? source.TextColor : "#FFFFFF";
                source.VideoPath = Truncate(source.VideoPath, MaxPathLength);
                source.ChromaColor = TryParseColor(source.ChromaColor, out _) ? source.ChromaColor.ToUpperInvariant() : "#00FF00";
                // Zero and negative values are raised to 1.
                source.ChromaSimilarity = Math.Clamp(source.ChromaSimilarity, 1, 1000);
                source.ChromaSmoothness = Math.Clamp(source.ChromaSmoothness, 1, 1000);
                source.ChromaSpill = Math.Clamp(source.ChromaSpill, 1, 1000);
            }
        }
        if (Scenes.Count == 0)
        {
            Scenes.Add(new StudioScene { Name = "Sahne 1" });
        }
        // This check runs after ids may have been replaced, so an active id that was replaced
        // falls back to the first scene.
        if (FindScene(ActiveSceneId) is null)
        {
            ActiveSceneId = Scenes[0].Id;
        }
        if (!Enum.IsDefined(Transition))
        {
            Transition = StudioTransitionKind.Fade;
        }
        TransitionMs = Math.Clamp(TransitionMs, MinTransitionMs, MaxTransitionMs);
        // The version is always written as 1, whatever the file held.
        Version = 1;
        return this;
    }

    public static string DefaultSourceName(StudioSourceKind kind) => kind switch
    {
        StudioSourceKind.Window => "Pencere",
        StudioSourceKind.Image => "Görsel",
        StudioSourceKind.Text => "Metin",
        StudioSourceKind.Video => "Video",
        _ => "Ekran",
    };

    public static bool TryParseColor(string? value, out int rgb)
    {
        rgb = 0xFFFFFF;
        // Requires '#' plus six more characters. rgb stays 0xFFFFFF only when that shape check
        // fails; a failed hex parse leaves 0.
        return value is { Length: 7 } && value[0] == '#'
            && int.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb);
    }

    private static string UniqueId(string? id, HashSet<string> used)
    {
        // An id is kept only if it has 1 to 64 ASCII letters or digits; anything else is replaced.
        string candidate = id is { Length: > 0 and <= MaxNameLength } && id.All(char.IsAsciiLetterOrDigit) ? id : NewId();
        while (!used.Add(candidate))
        {
            candidate = NewId();
        }
        return candidate;
    }

    private static string CleanName(string? name, string fallback)
    {
        // Control characters are removed before trimming and truncating, so they neither count
        // toward the limit nor survive inside a name.
        string cleaned = new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (cleaned.Length > MaxNameLength)
        {
            cleaned = cleaned[..MaxNameLength];
        }
        return cleaned.Length > 0 ? cleaned : fallback;
    }

    private static string Truncate(string? value, int max)
    {
        value ??= "";
        return value.Length > max ? value[..max] : value;
    }

    /// <summary>
    /// NaN and infinities get the fallback, because Math.Clamp would pass NaN through unchanged.
    /// </summary>
    private static double Clamp(double value, double min, double max, double fallback)
        => double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}

/// <summary>
/// Reads and writes the studio document at
/// %LOCALAPPDATA%\BelneTor\studio.json. Reads are bounded and limit-and-filter normalized
/// (malformed or missing files fall back to the default document); writes go through a
/// temp-file rename.
/// </summary>
public sealed class StudioStore
{
    /// <summary>
    /// The size is checked before reading, so a file over 2 MiB yields the default document and is
    /// never read.
    /// </summary>
    private const long MaxFileBytes = 2L * 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        MaxDepth = 16,
    };

    private readonly string _path;

    public StudioStore(string? path = null)
    {
        _path = path ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelneTor", "studio.json");
    }

    public StudioDocument Load()
    {
        try
        {
            var info = new System.IO.FileInfo(_path);
            // A failed load never rewrites the file on disk.
            if (info.Exists && info.Length <= MaxFileBytes)
            {
                // A file holding the JSON literal null deserializes to null and also falls back to
                // the default.
                StudioDocument? document = JsonSerializer.Deserialize<StudioDocument>(System.IO.File.ReadAllText(_path), JsonOptions);
                if (document is not null)
                {
                    return document.Normalize();
                }
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
        }
        return StudioDocument.CreateDefault();
    }

    /// <returns>true if the document reached disk.</returns>
    public bool Save(StudioDocument document)
    {
        // Writing to a temp file and then moving it means studio.json holds either the old content
        // or the complete new content.
        string temp = _path + ".tmp";
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            // Save does not normalize. The document is written exactly as passed in, and only Load
            // cleans it.
            System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(document, JsonOptions));
            System.IO.File.Move(temp, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // The next save retries the whole document, so a failed attempt leaves no debt.
            try { System.IO.File.Delete(temp); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { }
            return false;
        }
    }
}
