/*
 * Enumerations for studio sources, transitions, outputs and output states, plus combinable hotkey
 * modifier flags.
 */
using System;

namespace BelneTor.Client.Services.Studio;

public enum StudioSourceKind
{
    Monitor,
    Window,
    Image,
    Text,
    Video,
}

public enum StudioTransitionKind
{
    Cut,
    Fade,
    Slide,
}

public enum StudioOutputKind
{
    Stream,
    Record,
}

public enum StudioOutputState
{
    Idle,
    Connecting,
    Live,
    Reconnecting,
    Stopping,
    Stopped,
    Failed,
}

/// <summary>
/// Each modifier is a distinct bit, so modifiers combine: Ctrl | Shift is 6.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1 << 0,
    Ctrl = 1 << 1,
    Shift = 1 << 2,
    Win = 1 << 3,
}
