using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using BelneTor.Client.Services;
using BelneTor.Core.Audio;

namespace BelneTor.Client.Views;

/// <summary>
/// Katılımcının ses düğmesi: bu bilgisayarda sessize alma, ses düzeyi ve (yetki varsa) herkes için
/// sessize alma.
/// </summary>
public sealed class ParticipantAudioButton : Button
{
    private readonly Speaker _speaker;

    public ParticipantAudioButton(Speaker speaker, bool isLocalUser, Action<bool>? muteForAll)
    {
        _speaker = speaker;
        ToolTip.SetTip(this, "Ses ayarları");
        UpdateGlyph();
        speaker.AudioChanged += () => Avalonia.Threading.Dispatcher.UIThread.Post(UpdateGlyph);

        var panel = new StackPanel { Spacing = 10, MinWidth = 220 };
        CheckBox? localMute = null, forAll = null;
        if (!isLocalUser)
        {
            localMute = new CheckBox { Content = "Bu bilgisayarda sessize al", IsChecked = speaker.Muted };
            localMute.IsCheckedChanged += (_, _) => speaker.Muted = localMute.IsChecked == true;
            panel.Children.Add(localMute);
        }
        var volume = new Slider { Minimum = 0, Maximum = PcmGain.Max, Value = speaker.Volume, SmallChange = 0.1 };
        volume.ValueChanged += (_, e) => speaker.Volume = (float)e.NewValue;
        panel.Children.Add(new TextBlock { Text = "Ses düzeyi", FontSize = 11 });
        panel.Children.Add(volume);
        if (muteForAll is not null)
        {
            forAll = new CheckBox { Content = "Herkes için sessize al", IsChecked = speaker.MutedForAll };
            forAll.IsCheckedChanged += (_, _) =>
            {
                // Only a real change is asked for; the refresh on opening sets the box to the
                // current state and must not send anything.
                var wanted = forAll.IsChecked == true;
                if (wanted != speaker.MutedForAll) muteForAll(wanted);
            };
            panel.Children.Add(forAll);
        }
        var flyout = new Flyout { Content = panel, Placement = PlacementMode.BottomEdgeAlignedRight };
        // The flyout reflects the current state each time it opens; the mute-for-all box follows
        // the roster rather than the last click.
        flyout.Opening += (_, _) =>
        {
            volume.Value = speaker.Volume;
            if (localMute is not null) localMute.IsChecked = speaker.Muted;
            if (forAll is not null) forAll.IsChecked = speaker.MutedForAll;
        };
        Flyout = flyout;
    }

    private void UpdateGlyph() =>
        Content = _speaker.Silenced ? "🔇" : _speaker.Volume < 0.5f ? "🔈" : "🔊";
}
