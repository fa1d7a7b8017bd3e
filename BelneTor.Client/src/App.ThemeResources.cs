/*
 * Fills a resource dictionary with the app's dark colour palette, an accent gradient, font
 * fallback lists and a flat control template, all stored under string keys that views look up.
 * Solid turns a packed colour number into a brush for the palette entries.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace BelneTor.Client;

public partial class App : Avalonia.Application
{
    /// <summary>
    /// Color.FromUInt32 reads the value as ARGB, so 0xFF0B1020 is alpha 0xFF (opaque) with RGB
    /// 0B1020.
    /// </summary>
    static SolidColorBrush Solid(uint argb) => new(Color.FromUInt32(argb));

    // Theme palette, fonts and the flat content template shared by the views.
    static void AddThemeResources(IResourceDictionary r)
    {
        r["BackgroundBrush"] = Solid(0xFF0B1020);
        r["WindowBackgroundBrush"] = Solid(0xFF0B1020);
        r["SurfaceBrush"] = Solid(0xFF0D1426);
        r["CardBrush"] = Solid(0xFF17223A);
        r["PanelBrush"] = Solid(0xFF121B2E);
        r["AccentBrush"] = Solid(0xFF3B82F6);
        r["AccentHoverBrush"] = Solid(0xFF2F74E6);
        // An alpha byte of 0x29 makes this a translucent tint of accent 3B82F6; the soft success,
        // warning and danger brushes use 0x1F the same way.
        r["AccentSoftBrush"] = Solid(0x293B82F6);
        r["SelectionBrush"] = Solid(0x293B82F6);
        r["TextPrimaryBrush"] = Solid(0xFFF1F5F9);
        r["TextSecondaryBrush"] = Solid(0xFF9AA9BF);
        r["TextMutedBrush"] = Solid(0xFF64748B);
        r["BorderBrush"] = Solid(0xFF26334A);
        r["BorderStrongBrush"] = Solid(0xFF34445F);
        r["SuccessBrush"] = Solid(0xFF4ADE80);
        r["SuccessSoftBrush"] = Solid(0x1F4ADE80);
        r["WarningBrush"] = Solid(0xFFFBBF24);
        r["WarningSoftBrush"] = Solid(0x1FFBBF24);
        r["DangerBrush"] = Solid(0xFFF87171);
        r["DangerSoftBrush"] = Solid(0x1FF87171);
        r["InputBrush"] = Solid(0xFF0F182A);
        r["HoverBrush"] = Solid(0xFF17223A);
        r["PressedBrush"] = Solid(0xFF182338);
        // Relative points (0,0) to (1,1) run the blend diagonally from top-left to bottom-right of
        // any element, whatever its size.
        r["AccentGradientBrush"] = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromUInt32(0xFF2563EB), 0),
                new GradientStop(Color.FromUInt32(0xFF06B6D4), 1),
            },
        };

        // Each family string is a comma-separated fallback list; the first font found is used.
        r["UiFont"] = new FontFamily("fonts:Inter#Inter, $Default");
        r["MonoFont"] = new FontFamily("Cascadia Mono, Consolas, Courier New");
        r["IconFont"] = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");

        // TemplateBindings pass the control's Content and Background through, so setting
        // Background paints the Border directly, with no other chrome.
        r["FlatContentTemplate"] = new FuncControlTemplate<ContentControl>((_, scope) =>
        {
            var presenter = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var root = new Border
            {
                Name = "Root",
                [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                Child = presenter,
            };
            // Registering in the name scope lets the Border be found as "Root" within the
            // template.
            return root.RegisterInNameScope(scope);
        });
    }
}
