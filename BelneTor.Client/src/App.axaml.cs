/*
 * Builds the Avalonia application and restyles its Fluent controls. Initialize loads the XAML,
 * adds the theme resources, and then points the RadioButton, CheckBox, ToggleSwitch and Slider
 * resource keys of the Fluent theme at the app's own named brushes. MapFluentControlBrushes does
 * this through two helpers. MapBrush stores the brush object currently held under an app key under
 * many Fluent keys, so it must run after that app key exists. ApplyBrush writes a brush that is
 * built in code. OnFrameworkInitializationCompleted then opens MainWindow when the app runs under
 * a classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using BelneTor.Client.Views;

namespace BelneTor.Client;

public partial class App : Application
{
    /// <summary>
    /// Runs once before any window exists. The order of its three steps matters, because each step
    /// reads what the step before it put into Resources.
    /// </summary>
    public override void Initialize()
    {
        // Loads the application's XAML into this instance first, so the steps below extend and
        // remap the Resources that the XAML already defined.
        AvaloniaXamlLoader.Load(this);
        // The remaining palette, fonts and templates go in before the mapping, so the Fluent keys
        // share the same brush instances that ApplyPalette recolours.
        AddThemeResources(Resources);
        MapFluentControlBrushes();
    }

    /// <summary>
    /// Under any lifetime other than a classic desktop one, no main window is assigned here.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // The pattern match both tests the lifetime type and binds it, so MainWindow is set only
        // when a desktop lifetime is in use.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Gives each visual state of the four control types one of a small set of app brushes. A
    /// Fluent key that is never named here keeps the brush the Fluent theme gives it. Keys that no
    /// app brush resolves also keep their Fluent brush.
    /// </summary>
    private void MapFluentControlBrushes()
    {
        var foregroundBrushKeys = new[]
        {
            "RadioButtonForeground",
            "RadioButtonForegroundPointerOver",
            "RadioButtonForegroundPressed"
        };

        // The arrays group keys by the brush they will receive, not by Fluent's naming. This one
        // pairs the disabled foreground with the idle unchecked ring, and both take
        // TextMutedBrush.
        var foregroundDisabledBrushKeys = new[]
        {
            "RadioButtonForegroundDisabled",
            "RadioButtonOuterEllipseStroke"
        };

        var outerStrokeBrushKeys = new[]
        {
            "RadioButtonOuterEllipseStrokePointerOver",
            "RadioButtonOuterEllipseCheckedStroke",
            "RadioButtonOuterEllipseCheckedFill"
        };

        var outerStrokePressedBrushKeys = new[]
        {
            "RadioButtonOuterEllipseStrokePressed",
            "RadioButtonOuterEllipseCheckedStrokePointerOver",
            "RadioButtonOuterEllipseCheckedStrokePressed",
            "RadioButtonOuterEllipseCheckedFillPointerOver",
            "RadioButtonOuterEllipseCheckedFillPressed"
        };

        var outerFillBrushKeys = new[]
        {
            "RadioButtonOuterEllipseFill"
        };

        var outerFillActiveBrushKeys = new[]
        {
            "RadioButtonOuterEllipseFillPointerOver",
            "RadioButtonOuterEllipseFillPressed"
        };

        var outerFillDisabledBrushKeys = new[]
        {
            "RadioButtonOuterEllipseFillDisabled",
            "RadioButtonCheckGlyphFillDisabled"
        };

        var outerDisabledStrokeBrushKeys = new[]
        {
            "RadioButtonOuterEllipseStrokeDisabled",
            "RadioButtonOuterEllipseCheckedStrokeDisabled",
            "RadioButtonOuterEllipseCheckedFillDisabled"
        };

        var checkGlyphFillBrushKeys = new[]
        {
            "RadioButtonCheckGlyphFill",
            "RadioButtonCheckGlyphFillPointerOver",
            "RadioButtonCheckGlyphFillPressed"
        };

        // Clearing the glyph stroke, background and border lets only the ellipse and the glyph
        // fill draw the radio button.
        var transparentBrushKeys = new[]
        {
            "RadioButtonCheckGlyphStroke",
            "RadioButtonCheckGlyphStrokePointerOver",
            "RadioButtonCheckGlyphStrokePressed",
            "RadioButtonCheckGlyphStrokeDisabled",
            "RadioButtonBackground",
            "RadioButtonBackgroundPointerOver",
            "RadioButtonBackgroundPressed",
            "RadioButtonBackgroundDisabled",
            "RadioButtonBorderBrush",
            "RadioButtonBorderBrushPointerOver",
            "RadioButtonBorderBrushPressed",
            "RadioButtonBorderBrushDisabled"
        };

        // These two brushes are created here instead of being read from Resources, so no palette
        // key shares an instance with them. Each one is shared by every key it is applied to.
        var whiteBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.White);
        var transparentBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Transparent);

        // Each call reads the app brush at this moment. If TextPrimaryBrush were added to
        // Resources only after this line, the three foreground keys would keep their Fluent
        // defaults.
        MapBrush("TextPrimaryBrush", foregroundBrushKeys);
        MapBrush("TextMutedBrush", foregroundDisabledBrushKeys);
        MapBrush("AccentBrush", outerStrokeBrushKeys);
        MapBrush("AccentDarkBrush", outerStrokePressedBrushKeys);
        MapBrush("InputBgBrush", outerFillBrushKeys);
        MapBrush("HoverBgBrush", outerFillActiveBrushKeys);
        MapBrush("ElevatedBrush", outerFillDisabledBrushKeys);
        MapBrush("BorderLightBrush", outerDisabledStrokeBrushKeys);
        // The check glyph stays white in every enabled state. Its disabled fill takes
        // ElevatedBrush from the outerFillDisabledBrushKeys group instead.
        ApplyBrush(whiteBrush, checkGlyphFillBrushKeys);
        ApplyBrush(transparentBrush, transparentBrushKeys);

        // Fluent names the CheckBox keys per check state, so the loop builds them from a template.
        // The three states times twelve names give thirty-six keys.
        var groupStates = new[] { "Unchecked", "Checked", "Indeterminate" };
        foreach (var state in groupStates)
        {
            // For example, with state "Checked" this maps CheckBoxForegroundChecked,
            // CheckBoxForegroundCheckedPointerOver and CheckBoxForegroundCheckedPressed to
            // TextPrimaryBrush. The next line maps CheckBoxForegroundCheckedDisabled to
            // TextMutedBrush.
            MapBrush("TextPrimaryBrush", $"CheckBoxForeground{state}", $"CheckBoxForeground{state}PointerOver", $"CheckBoxForeground{state}Pressed");
            MapBrush("TextMutedBrush", $"CheckBoxForeground{state}Disabled");
            ApplyBrush(
                transparentBrush,
                $"CheckBoxBackground{state}",
                $"CheckBoxBackground{state}PointerOver",
                $"CheckBoxBackground{state}Pressed",
                $"CheckBoxBackground{state}Disabled",
                $"CheckBoxBorderBrush{state}",
                $"CheckBoxBorderBrush{state}PointerOver",
                $"CheckBoxBorderBrush{state}Pressed",
                $"CheckBoxBorderBrush{state}Disabled");
        }

        // From here on the CheckBox keys describe the box itself, not its label area. The idle
        // unchecked outline is muted, while hovering and checked states move to the accent
        // colours.
        MapBrush("TextMutedBrush",
            "CheckBoxCheckBackgroundStrokeUnchecked");
        MapBrush("AccentBrush",
            "CheckBoxCheckBackgroundStrokeUncheckedPointerOver",
            "CheckBoxCheckBackgroundStrokeChecked",
            "CheckBoxCheckBackgroundFillChecked",
            "CheckBoxCheckBackgroundStrokeIndeterminate",
            "CheckBoxCheckBackgroundFillIndeterminate");
        MapBrush("AccentDarkBrush",
            "CheckBoxCheckBackgroundStrokeUncheckedPressed",
            "CheckBoxCheckBackgroundStrokeCheckedPointerOver",
            "CheckBoxCheckBackgroundStrokeCheckedPressed",
            "CheckBoxCheckBackgroundFillCheckedPointerOver",
            "CheckBoxCheckBackgroundFillCheckedPressed",
            "CheckBoxCheckBackgroundStrokeIndeterminatePointerOver",
            "CheckBoxCheckBackgroundStrokeIndeterminatePressed",
            "CheckBoxCheckBackgroundFillIndeterminatePointerOver",
            "CheckBoxCheckBackgroundFillIndeterminatePressed");
        MapBrush("InputBgBrush", "CheckBoxCheckBackgroundFillUnchecked");
        MapBrush("HoverBgBrush",
            "CheckBoxCheckBackgroundFillUncheckedPointerOver",
            "CheckBoxCheckBackgroundFillUncheckedPressed");
        MapBrush("ElevatedBrush",
            "CheckBoxCheckBackgroundFillUncheckedDisabled",
            "CheckBoxCheckGlyphForegroundCheckedDisabled",
            "CheckBoxCheckGlyphForegroundIndeterminateDisabled");
        MapBrush("BorderLightBrush",
            "CheckBoxCheckBackgroundStrokeUncheckedDisabled",
            "CheckBoxCheckBackgroundStrokeCheckedDisabled",
            "CheckBoxCheckBackgroundFillCheckedDisabled",
            "CheckBoxCheckBackgroundStrokeIndeterminateDisabled",
            "CheckBoxCheckBackgroundFillIndeterminateDisabled");
        ApplyBrush(
            whiteBrush,
            "CheckBoxCheckGlyphForegroundChecked",
            "CheckBoxCheckGlyphForegroundCheckedPointerOver",
            "CheckBoxCheckGlyphForegroundCheckedPressed",
            "CheckBoxCheckGlyphForegroundIndeterminate",
            "CheckBoxCheckGlyphForegroundIndeterminatePointerOver",
            "CheckBoxCheckGlyphForegroundIndeterminatePressed");
        ApplyBrush(
            transparentBrush,
            "CheckBoxCheckGlyphForegroundUnchecked",
            "CheckBoxCheckGlyphForegroundUncheckedPointerOver",
            "CheckBoxCheckGlyphForegroundUncheckedPressed",
            "CheckBoxCheckGlyphForegroundUncheckedDisabled");

        // The ToggleSwitch follows the same scheme: accent colours for the on track and for
        // hovering over the off outline, input and hover backgrounds for the off track, and a
        // white knob when on.
        MapBrush("TextSecondaryBrush",
            "ToggleSwitchContentForeground",
            "ToggleSwitchKnobFillOff");
        MapBrush("TextMutedBrush",
            "ToggleSwitchHeaderForegroundDisabled",
            "ToggleSwitchStrokeOff");
        MapBrush("TextPrimaryBrush",
            "ToggleSwitchKnobFillOffPointerOver",
            "ToggleSwitchKnobFillOffPressed");
        MapBrush("AccentBrush",
            "ToggleSwitchStrokeOffPointerOver",
            "ToggleSwitchFillOn",
            "ToggleSwitchStrokeOn");
        MapBrush("AccentDarkBrush",
            "ToggleSwitchStrokeOffPressed",
            "ToggleSwitchFillOnPointerOver",
            "ToggleSwitchFillOnPressed",
            "ToggleSwitchStrokeOnPointerOver",
            "ToggleSwitchStrokeOnPressed");
        MapBrush("InputBgBrush", "ToggleSwitchFillOff");
        MapBrush("HoverBgBrush",
            "ToggleSwitchFillOffPointerOver",
            "ToggleSwitchFillOffPressed");
        MapBrush("ElevatedBrush",
            "ToggleSwitchFillOffDisabled",
            "ToggleSwitchKnobFillOnDisabled");
        MapBrush("BorderLightBrush",
            "ToggleSwitchStrokeOffDisabled",
            "ToggleSwitchKnobFillOffDisabled",
            "ToggleSwitchFillOnDisabled",
            "ToggleSwitchStrokeOnDisabled");
        ApplyBrush(
            whiteBrush,
            "ToggleSwitchKnobFillOn",
            "ToggleSwitchKnobFillOnPointerOver",
            "ToggleSwitchKnobFillOnPressed");

        // On a slider the unfilled track uses the light border colour, and the filled part and
        // thumb use the accent colours.
        MapBrush("BorderLightBrush",
            "SliderTrackFill",
            "SliderTrackFillPointerOver",
            "SliderTrackFillPressed",
            "SliderTrackValueFillDisabled",
            "SliderThumbBackgroundDisabled",
            "SliderTickBarFillDisabled");
        // Only the disabled track uses BorderBrushRes. If that key is absent, MapBrush skips it
        // and the Fluent default remains.
        MapBrush("BorderBrushRes",
            "SliderTrackFillDisabled");
        MapBrush("AccentBrush",
            "SliderTrackValueFill",
            "SliderThumbBackground");
        MapBrush("AccentDarkBrush",
            "SliderTrackValueFillPointerOver",
            "SliderTrackValueFillPressed",
            "SliderThumbBackgroundPointerOver",
            "SliderThumbBackgroundPressed");
        MapBrush("TextMutedBrush", "SliderTickBarFill", "SliderInlineTickBarFill");
        // Clearing the container background in every state leaves only the track, thumb and ticks
        // visible.
        ApplyBrush(
            transparentBrush,
            "SliderContainerBackground",
            "SliderContainerBackgroundPointerOver",
            "SliderContainerBackgroundPressed",
            "SliderContainerBackgroundDisabled");
    }

    /// <summary>
    /// Copies the object found under brushKey into each Fluent key, so every Fluent key refers to
    /// that same instance. If brushKey is not in Resources, the method returns without writing any
    /// key, so no exception is raised for a missing palette entry.
    /// </summary>
    private void MapBrush(string brushKey, params string[] fluentKeys)
    {
        // This looks up the key in this dictionary's Resources at call time. Any brush added to it
        // afterwards is not picked up.
        if (!Resources.TryGetValue(brushKey, out var brushValue))
        {
            return;
        }

        // Writing by indexer adds a key that is not there yet or replaces an existing one. A key
        // that is mapped twice keeps the last brush it was given.
        foreach (var fluentKey in fluentKeys)
        {
            Resources[fluentKey] = brushValue;
        }
    }

    /// <summary>
    /// Unlike MapBrush, this writes the given brush unconditionally, so every listed key is always
    /// set.
    /// </summary>
    private void ApplyBrush(Avalonia.Media.IBrush brush, params string[] fluentKeys)
    {
        foreach (var fluentKey in fluentKeys)
        {
            Resources[fluentKey] = brush;
        }
    }
}
