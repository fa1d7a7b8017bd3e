using System;
using System.Collections.Generic;
using Avalonia.Controls;
using BelneTor.Client.Services;

namespace BelneTor.Client.Views;

/// <summary>Ev sahibinin görüntülü toplantı penceresi: her katılımcı ayrı kutuda.</summary>
public sealed class MeetingWindow : Window
{
    /// <summary>Hides Avalonia's Grid type inside this class, as MainWindow calls it.</summary>
    public MeetingGrid Grid { get; } = new();

    public MeetingWindow(Func<IReadOnlyList<Speaker>> participants, Func<Speaker, bool> micOff)
    {
        Title = "BelneTor — Toplantı görünümü";
        Width = 960;
        Height = 600;
        MinWidth = 400;
        MinHeight = 260;
        Grid.SetSource(participants, micOff);
        Content = Grid;
    }
}
