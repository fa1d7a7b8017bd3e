using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BelneTor.Client.Services;

namespace BelneTor.Client.Views;

/// <summary>Bir toplantı katılımcısı.</summary>
public sealed record ParticipantEntry(Speaker Speaker, bool IsHost, Action<bool>? MuteForAll = null);
