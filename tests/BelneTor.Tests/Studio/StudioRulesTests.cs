using BelneTor.Client;
using BelneTor.Client.Services.Studio;
using BelneTor.Core.Security;
using Xunit;

namespace BelneTor.Tests.Studio;

public class StudioRulesTests
{
    [Fact]
    public void Publish_targets_split_server_and_key_and_keep_the_key_out_of_text()
    {
        // Without a key, the first path segment is the app and the rest is the play path; the
        // default port here is 1936.
        var custom = RtmpPublishTarget.Parse("rtmp://127.0.0.1:1936/live/name", null);
        Assert.Equal(("127.0.0.1", 1936, false, "live", "rtmp://127.0.0.1:1936/live", "name"),
            (custom.Host, custom.Port, custom.UseTls, custom.App, custom.TcUrl, custom.PlayPath));
        // rtmps defaults to port 443 with TLS. The key is kept unescaped, and the server's query
        // moves after it in the play path.
        var youtube = RtmpPublishTarget.Parse("rtmps://a.rtmps.youtube.com/live2?backup=1", "ab/c d");
        Assert.Equal((443, true, "live2", "rtmps://a.rtmps.youtube.com/live2", "ab/c d?backup=1"),
            (youtube.Port, youtube.UseTls, youtube.App, youtube.TcUrl, youtube.PlayPath));

        // A trailing slash is not doubled, and the key goes before the query.
        Assert.Equal("rtmp://h/app/key?x=1", StreamTargets.BuildPublishUrl("rtmp://h/app/?x=1", "key"));
        // Both the raw key and its URL-encoded form are hidden.
        Assert.Equal("hata rtmp://h/app/•••• ve ••••", StreamTargets.Redact("hata rtmp://h/app/ab/c d ve ab%2fc%20d", "ab/c d"));
    }

    [Fact]
    public void Stream_settings_are_checked_before_going_live()
    {
        var dir = Directory.CreateTempSubdirectory("studio-rules").FullName;
        var settings = new AppSettings { StreamPlatform = "custom" };
        var controller = new StudioController(settings, _ => { }, new StudioControllerOptions
        {
            Store = new StudioStore(Path.Combine(dir, "studio.json")),
            KeyStore = new StreamKeyStore(Path.Combine(dir, "stream.key")),
            ServerStore = new StreamServerStore(Path.Combine(dir, "servers.dat")),
            CaptureAudioDevices = false, RegisterHotkeys = false,
        });
        // Checks run in order: server present, then scheme, then key.
        Assert.Equal("Sunucu adresi girilmedi", controller.ValidateStreamSettings());
        settings.StreamServers["custom"] = "http://127.0.0.1/live";
        Assert.Equal("Sunucu adresi rtmp:// veya rtmps:// ile başlamalı", controller.ValidateStreamSettings());
        settings.StreamServers["custom"] = "rtmp://127.0.0.1/live/name";
        Assert.Null(controller.ValidateStreamSettings());
        // The custom platform needs no separate key, but twitch does.
        settings.StreamPlatform = "twitch";
        Assert.Equal("Yayın anahtarı girilmedi (Ayarlar > Canlı Yayın)", controller.ValidateStreamSettings());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Loaded_documents_are_normalised()
    {
        // Out-of-range values are reset: a NaN width and opacity 7 both become 1, hex colours are
        // upper-cased, and a colour name falls back to white.
        var shared = new StudioSource { Id = "same", Width = double.NaN, Opacity = 7, ChromaColor = "#00ff00", TextColor = "red" };
        var document = new StudioDocument
        {
            Scenes = [.. Enumerable.Range(0, 52).Select(i => new StudioScene { Id = i == 1 ? "same" : $"s{i}", Name = " \u0007 " })],
            ActiveSceneId = "missing",
        };
        document.Scenes[0].Sources.Add(shared);
        document.Normalize();
        Assert.Equal(StudioDocument.MaxScenes, document.Scenes.Count);
        // An unknown active scene falls back to the first scene.
        Assert.Equal(document.Scenes[0].Id, document.ActiveSceneId);
        Assert.Equal("Sahne 2", document.Scenes[1].Name);
        Assert.NotEqual("same", document.Scenes[1].Id);
        Assert.Equal((1.0, 1.0, "#00FF00", "#FFFFFF"), (shared.Width, shared.Opacity, shared.ChromaColor, shared.TextColor));

        var path = Path.Combine(Directory.CreateTempSubdirectory("studio-store").FullName, "studio.json");
        // A file holding JSON null loads as a default one-scene document.
        File.WriteAllText(path, "null");
        var loaded = new StudioStore(path).Load();
        Assert.Equal("Sahne 1", Assert.Single(loaded.Scenes).Name);
        Assert.True(new StudioStore(path).Save(document));
        // Scene ids survive a save and reload.
        Assert.Equal(document.Scenes[1].Id, new StudioStore(path).Load().Scenes[1].Id);
    }
}
