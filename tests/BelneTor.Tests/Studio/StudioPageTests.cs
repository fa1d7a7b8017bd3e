using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using BelneTor.Client;
using BelneTor.Client.Services.Studio;
using BelneTor.Client.Views;
using BelneTor.Core.Security;
using Xunit;

namespace BelneTor.Tests.Studio;

public class StudioPageTests
{
    /// <summary>
    /// Every control the page code looks up by name must exist in the loaded page.
    /// </summary>
    private const string Names = "ScenesPanel AddSourceButton SourcesPanel RecBadge RecBadgeText LiveBadge LiveBadgeText PreviewInfo " +
        "PreviewHost PreviewImage PreviewPlaceholder SelectionCanvas SelectionBox SelectionHandle NoSourceText PropertiesPanel " +
        "SourceNameBox SourceKindText PosXBox PosYBox SizeWBox SizeHBox OpacitySlider OpacityText KeepAspectCheck CropFillCheck " +
        "MonitorProps MonitorCombo MonitorCursorCheck WindowProps WindowCombo WindowCursorCheck ImageProps ImagePathText VideoProps " +
        "VideoPathText VideoLoopCheck VideoAudioCheck ChromaProps ChromaCheck ChromaOptions ChromaSwatch ChromaColorBox " +
        "ChromaPickButton ChromaPickText ChromaSimilaritySlider ChromaSimilarityText ChromaSmoothnessSlider ChromaSmoothnessText " +
        "ChromaSpillSlider ChromaSpillText TextProps TextContentBox FontSizeBox TextColorCombo TextBackgroundCheck TextBoldCheck " +
        "SourceErrorText StreamButton StreamButtonText RecordButton RecordButtonText TargetText StatState StatDuration StatBitrate " +
        "StatDropped StatReconnects StatRecord StatRender StatusMessage TransitionCut TransitionFade TransitionSlide TransitionMsText " +
        "TransitionSlider SystemMuteButton SystemMuteIcon SystemAudioLabel SystemMeter SystemVolumeSlider MicMuteButton MicMuteIcon " +
        "MicAudioLabel MicMeter MicVolumeSlider";

    [AvaloniaFact]
    public async Task Studio_page_loads_with_its_controls_and_shows_the_program_preview()
    {
        var page = new StudioPage();
        foreach (var name in Names.Split(' '))
            Assert.True(page.FindControl<Control>(name) != null, name);

        var dir = Directory.CreateTempSubdirectory("studio-page").FullName;
        var settings = new AppSettings { StreamResolution = 720, StreamFps = 30 };
        var controller = new StudioController(settings, _ => { }, new StudioControllerOptions
        {
            Store = new StudioStore(Path.Combine(dir, "studio.json")),
            KeyStore = new StreamKeyStore(Path.Combine(dir, "stream.key")),
            ServerStore = new StreamServerStore(Path.Combine(dir, "servers.dat")),
            CaptureFactory = _ => throw new InvalidOperationException("no capture in this test"),
            MonitorProvider = () => [],
            CaptureAudioDevices = false,
            RegisterHotkeys = false,
        });
        // The window is shown so the page gets layout and a render loop.
        var window = new Window { Content = page, Width = 1200, Height = 700 };
        window.Show();
        page.Attach(controller, settings, _ => { });
        page.OnShown();
        var placeholder = page.FindControl<TextBlock>("PreviewPlaceholder")!;
        var until = DateTime.UtcNow.AddSeconds(10);
        // The headless platform renders only on demand, so jobs are run and render ticks forced
        // until the first preview frame hides the placeholder.
        while (placeholder.IsVisible && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            await Task.Delay(20);
        }
        Assert.False(placeholder.IsVisible);
        // A fresh store yields one scene.
        Assert.Single(page.FindControl<StackPanel>("ScenesPanel")!.Children);
        // A resolution of 720 gives 1280×720, the 16:9 width for that height.
        Assert.Equal("1280×720 • 30 FPS", page.FindControl<TextBlock>("PreviewInfo")!.Text);

        // The page is hidden before the window closes and the controller is disposed.
        page.OnHidden();
        window.Close();
        await controller.DisposeAsync();
        Directory.Delete(dir, true);
    }
}
