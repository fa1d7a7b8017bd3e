using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BelneTor.Client.Services;
using BelneTor.Core.Audio;

namespace BelneTor.Client.Views;

/// <summary>
/// Konuşan göstergesi: konuşan her katılımcı için adı ve ses çubukları. Satırlar alttan yukarı dizilir.
/// </summary>
public sealed class SpeakerStrip : StackPanel
{
    private const double BarMaxHeight = 16;

    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Refresh may change Children directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly Dictionary<Speaker, (Border Row, TextBlock Name, Rectangle[] Bars)> _rows = new();
    /// <summary>
    /// One buffer serves every speaker. Read refills it, and the bars are copied from it before the
    /// next speaker is read, so a row never keeps another speaker's levels.
    /// </summary>
    private readonly float[] _bands = new float[VoiceMeter.BandCount];
    private SpeakerRegistry? _registry;
    private Func<Speaker, bool> _filter = _ => true;
    private HorizontalAlignment _rowAlignment = HorizontalAlignment.Left;

    public SpeakerStrip()
    {
        Spacing = 6;
        IsHitTestVisible = false;
        _timer.Tick += (_, _) => Refresh();
    }

    public void AlignRows(HorizontalAlignment alignment)
    {
        _rowAlignment = alignment;
        HorizontalAlignment = alignment;
        foreach (var row in _rows.Values) row.Row.HorizontalAlignment = alignment;
    }

    /// <summary>Polls the registry; a second Attach only swaps the source.</summary>
    public void Attach(SpeakerRegistry registry, Func<Speaker, bool> filter)
    {
        _registry = registry;
        _filter = filter;
        _timer.Start();
    }

    public void Detach()
    {
        _timer.Stop();
        _registry = null;
        // Rows are dropped so that a later Attach starts with an empty strip.
        _rows.Clear();
        Children.Clear();
    }

    private void Refresh()
    {
        if (_registry is null) return;
        var now = Environment.TickCount64;
        var speaking = new HashSet<Speaker>();
        foreach (var speaker in _registry.Snapshot())
        {
            if (!_filter(speaker) || !speaker.Meter.Read(now, _bands).Speaking) continue;
            speaking.Add(speaker);
            if (!_rows.TryGetValue(speaker, out var row))
            {
                row = CreateRow();
                _rows[speaker] = row;
                // Inserted at the top, so the oldest speaker stays nearest the bottom edge.
                Children.Insert(0, row.Row);
            }
            row.Name.Text = speaker.Name;
            for (var i = 0; i < row.Bars.Length; i++)
                row.Bars[i].Height = 2 + Math.Clamp(_bands[i], 0, 1) * BarMaxHeight;
        }
        // Keys is copied with ToList because entries are removed inside the loop. Any row whose
        // speaker was filtered out, quiet, or gone from the snapshot is dropped.
        foreach (var quiet in _rows.Keys.Where(s => !speaking.Contains(s)).ToList())
        {
            Children.Remove(_rows[quiet].Row);
            _rows.Remove(quiet);
        }
    }

    private (Border, TextBlock, Rectangle[]) CreateRow()
    {
        var name = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            MaxWidth = 180,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var bars = new Rectangle[VoiceMeter.BandCount];
        var barPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Height = BarMaxHeight + 2 };
        for (var i = 0; i < bars.Length; i++)
        {
            bars[i] = new Rectangle
            {
                Width = 3,
                Height = 2,
                VerticalAlignment = VerticalAlignment.Bottom,
                Fill = new SolidColorBrush(Color.FromRgb(0x22, 0xC5, 0x5E)),
            };
            barPanel.Children.Add(bars[i]);
        }
        var row = new Border
        {
            Padding = new Thickness(10, 5),
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x0B, 0x0F, 0x17)),
            HorizontalAlignment = _rowAlignment,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { name, barPanel },
            },
        };
        return (row, name, bars);
    }
}
