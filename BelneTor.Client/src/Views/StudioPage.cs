/*
 * Provides the studio editing page: Attach binds it to a StudioController, settings and a log
 * sink, and OnShown and OnHidden start and stop a roughly 30 Hz timer while telling the controller
 * whether the page is visible. Refresh rebuilds the scene list, sources, properties, transition
 * and controls from the controller's document in a fixed order. Scene edits change the document's
 * Scenes list directly, then call CommitDocument and, when the active scene moves, SelectScene,
 * before clearing the source selection and refreshing. OnShown and Refresh do nothing until Attach
 * has supplied the controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using BelneTor.Client.Services.Studio;
using BelneTor.Core;
using BelneTor.Core.Abstractions;

namespace BelneTor.Client.Views;

public partial class StudioPage : UserControl
{
    /// <summary>
    /// Ticks every 33 ms, about 30 times a second, into OnTimer; it runs only between OnShown and
    /// OnHidden.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// No-op sink so logging before Attach does nothing rather than failing on null.
    /// </summary>
    private Action<string> _log = _ => { };
    private StudioController? _studio;
    private AppSettings? _settings;

    private WriteableBitmap? _preview;
    private long _previewVersion = -1;
    private StudioEngine? _previewEngine;

    private string? _selectedSourceId;
    private IReadOnlyList<MonitorInfo> _monitors = Array.Empty<MonitorInfo>();
    private List<BelneTor.Client.Services.WindowEnumerator.WindowInfo> _windows = new();
    /// <summary>
    /// Set around the programmatic slider assignments in Attach.
    /// </summary>
    private bool _loading;

    // --- preview dragging ---
    private enum DragMode { None, Move, Resize }
    private DragMode _drag;
    private Avalonia.Point _dragStart;
    /// <summary>
    /// Position and size of the selected source as captured when a drag begins.
    /// </summary>
    private (double X, double Y, double W, double H) _dragOrigin;
    private const double SnapDistance = 0.012;
    private const double MinSize = 0.02;

    private int _tick;
    private DateTime _statusUntil = DateTime.MinValue;
    private bool _pickingColor;

    public event Action? OpenSettingsRequested;

    public StudioPage()
    {
        InitializeComponent();
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _timer.Tick += (_, _) => OnTimer();

        OpacitySlider.ValueChanged += (_, _) => OnOpacityChanged();
        ChromaSimilaritySlider.ValueChanged += (_, _) => OnChromaSliderChanged();
        ChromaSmoothnessSlider.ValueChanged += (_, _) => OnChromaSliderChanged();
        ChromaSpillSlider.ValueChanged += (_, _) => OnChromaSliderChanged();
        TransitionSlider.ValueChanged += (_, _) => OnTransitionDurationChanged();
        SystemVolumeSlider.ValueChanged += (_, _) => OnVolumeChanged();
        MicVolumeSlider.ValueChanged += (_, _) => OnVolumeChanged();
        // Each slider routes to its own handler, and a resize of the preview host re-places the
        // selection overlay.
        PreviewHost.SizeChanged += (_, _) => UpdateSelectionOverlay();
    }

    /// <summary>
    /// Must run once before the page is shown, because every refresh path returns early while
    /// _studio is null.
    /// </summary>
    public void Attach(StudioController studio, AppSettings settings, Action<string> log)
    {
        _studio = studio;
        _settings = settings;
        _log = log;
        studio.Changed += OnStudioChanged;
        studio.ProgramSceneChanged += _ => RefreshScenes();
        _loading = true;
        // Settings hold volume as a factor and the slider shows percent, so 1.2 becomes 120, and
        // 2.0 is clamped to 150.
        SystemVolumeSlider.Value = Math.Clamp(settings.StreamSystemVolume * 100.0, 0, 150);
        MicVolumeSlider.Value = Math.Clamp(settings.StreamMicVolume * 100.0, 0, 150);
        TransitionSlider.Value = studio.Document.TransitionMs;
        _loading = false;
        Refresh();
    }

    /// <summary>
    /// Refreshes before starting the timer so the first tick sees current scene data.
    /// </summary>
    public void OnShown()
    {
        if (_studio == null) return;
        _studio.SetPageVisible(true);
        Refresh();
        RefreshMonitorsAsync();
        _timer.Start();
    }

    public void OnHidden()
    {
        _timer.Stop();
        _studio?.SetPageVisible(false);
    }

    /// <summary>
    /// Rebuilds every panel; scenes come first because selection lookups depend on the active
    /// scene.
    /// </summary>
    public void Refresh()
    {
        if (_studio == null) return;
        RefreshScenes();
        RefreshSources();
        RefreshProperties();
        RefreshTransition();
        RefreshControls();
    }

    // --- helpers ---
    private StudioScene? ActiveScene => _studio?.Document.FindScene(_studio.Document.ActiveSceneId);
    private StudioSource? SelectedSource
    {
        get
        {
            var scene = ActiveScene;
            // Null when nothing is selected or the selected id is not in the active scene, for
            // example right after a scene switch.
            return scene?.Sources.FirstOrDefault(s => s.Id == _selectedSourceId);
        }
    }
    private (int Width, int Height) CanvasSize
    {
        get
        {
            // Uses the running engine's size first, then the controller's OutputSize, then a size
            // resolved from settings with 1080 as the default resolution.
            var engine = _studio?.Engine;
            if (engine != null)
                return (engine.Width, engine.Height);
            return _studio?.OutputSize ?? StreamTargets.ResolveResolution(_settings?.StreamResolution ?? 1080, _settings?.StreamAspect);
        }
    }

    /// <summary>
    /// Persists document edits and re-places the overlay, since a committed change can move or
    /// resize the selection.
    /// </summary>
    private void Commit()
    {
        _studio?.CommitDocument();
        UpdateSelectionOverlay();
    }

    // =====================================================================
    // Scene list
    // =====================================================================

    private void RefreshScenes()
    {
        if (_studio == null) return;
        ScenesPanel.Children.Clear();
        var doc = _studio.Document;
        for (var i = 0; i < doc.Scenes.Count; i++)
        {
            var scene = doc.Scenes[i];
            var active = scene.Id == doc.ActiveSceneId;
            // Only the first SceneHotkeyCount scenes get a digit label; index 0 shows "1", later
            // rows show none.
            var key = i < StudioController.SceneHotkeyCount ? (i + 1).ToString() : "";
            var row = MakeRow(key, scene.Name, active, null);
            row.PointerPressed += (_, e) =>
            {
                // Ignores presses that are not left-button, so other buttons never switch scenes.
                if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
                // Re-clicking the active scene keeps the source selection but still refreshes
                // every panel.
                if (scene.Id != _studio.Document.ActiveSceneId)
                {
                    _studio.SelectScene(scene.Id);
                    _selectedSourceId = null;
                }
                Refresh();
            };
            row.DoubleTapped += async (_, _) => await RenameSceneAsync(scene);
            ScenesPanel.Children.Add(row);
        }
    }

    private async void AddScene_Click(object? sender, RoutedEventArgs e)
    {
        if (_studio == null) return;
        var doc = _studio.Document;
        if (doc.Scenes.Count >= StudioDocument.MaxScenes)
        {
            ShowStatus($"En fazla {StudioDocument.MaxScenes} sahne oluşturulabilir");
            return;
        }
        var name = await AskTextAsync("Sahne ekle", "Sahne adı", $"Sahne {doc.Scenes.Count + 1}");
        // A cancelled or blank name creates nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        var scene = new StudioScene { Name = name };
        doc.Scenes.Add(scene);
        // Commits the new scene before selecting it, so the controller already holds it when it
        // becomes active.
        _studio.CommitDocument();
        _studio.SelectScene(scene.Id);
        _selectedSourceId = null;
        Refresh();
    }

    private async void RenameScene_Click(object? sender, RoutedEventArgs e)
    {
        var scene = ActiveScene;
        if (scene != null) await RenameSceneAsync(scene);
    }

    private async Task RenameSceneAsync(StudioScene scene)
    {
        var name = await AskTextAsync("Sahneyi yeniden adlandır", "Yeni ad", scene.Name);
        // _studio is checked after the await because the dialog may outlast the page's binding.
        if (string.IsNullOrWhiteSpace(name) || _studio == null) return;
        scene.Name = name;
        _studio.CommitDocument();
        RefreshScenes();
    }

    private async void DeleteScene_Click(object? sender, RoutedEventArgs e)
    {
        if (_studio == null || ActiveScene is not { } scene) return;
        var doc = _studio.Document;
        // At least one scene must always remain.
        if (doc.Scenes.Count <= 1)
        {
            ShowStatus("Son sahne silinemez");
            return;
        }
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window == null) return;
        var dialog = new ConfirmDialog("Sahneyi sil",
            "\"" + scene.Name + "\" sahnesi ve içindeki kaynaklar silinsin mi?",
            new[] { new ConfirmChoice("cancel", "Vazgeç", false), new ConfirmChoice("delete", "Sil", true) });
        var choice = await dialog.ShowDialog<string>(window);
        if (choice != "delete") return;
        var index = doc.Scenes.IndexOf(scene);
        doc.Scenes.Remove(scene);
        // Selects the scene before the deleted one, or the new first scene; deleting index 0 of 3
        // gives Clamp(-1, 0, 1) = 0, and deleting index 2 of 3 gives index 1.
        var next = doc.Scenes[Math.Clamp(index - 1, 0, doc.Scenes.Count - 1)];
        _studio.CommitDocument();
        _studio.SelectScene(next.Id);
        _selectedSourceId = null;
        Refresh();
    }

    /// <summary>
    /// -1 moves the active scene toward the top of the list and +1 moves it toward the bottom.
    /// </summary>
    private void SceneUp_Click(object? sender, RoutedEventArgs e) => MoveScene(-1);
    private void SceneDown_Click(object? sender, RoutedEventArgs e) => MoveScene(1);
}
