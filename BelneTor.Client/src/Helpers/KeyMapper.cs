using Avalonia.Input;

namespace BelneTor.Client.Helpers;

/// <summary>
/// Avalonia tuşlarını Windows sanal tuş kodlarına (VK_*) çevirir: uzak girdi ve kısayollar bu kodları taşır.
/// </summary>
public static class KeyMapper
{
    /// <summary>Returns the Windows virtual-key code for <paramref name="key"/>, or 0 when it has none.</summary>
    public static ushort ToVirtualKey(Key key)
    {
        // Letters, digits, numpad digits and function keys are contiguous in both enums.
        if (key >= Key.A && key <= Key.Z) return (ushort)(0x41 + (key - Key.A));
        // Digit codes equal ASCII '0'..'9' (0x30..0x39), as letter codes equal 'A'..'Z'; for
        // example Key.C gives 0x41 + 2 = 0x43.
        if (key >= Key.D0 && key <= Key.D9) return (ushort)(0x30 + (key - Key.D0));
        if (key >= Key.NumPad0 && key <= Key.NumPad9) return (ushort)(0x60 + (key - Key.NumPad0));
        // F1 is 0x70, so F24 is 0x70 + 23 = 0x87.
        if (key >= Key.F1 && key <= Key.F24) return (ushort)(0x70 + (key - Key.F1));

        // Modifiers map to their sided codes (0xA0..0xA5), never to the generic Shift, Ctrl or Alt
        // codes. Any key not listed gives 0, which callers must treat as having no mapping.
        return key switch
        {
            Key.Back => 0x08,
            Key.Tab => 0x09,
            Key.Clear => 0x0C,
            Key.Enter => 0x0D,
            Key.Pause => 0x13,
            Key.CapsLock => 0x14,
            Key.Escape => 0x1B,
            Key.Space => 0x20,
            Key.PageUp => 0x21,
            Key.PageDown => 0x22,
            Key.End => 0x23,
            Key.Home => 0x24,
            Key.Left => 0x25,
            Key.Up => 0x26,
            Key.Right => 0x27,
            Key.Down => 0x28,
            Key.PrintScreen => 0x2C,
            Key.Insert => 0x2D,
            Key.Delete => 0x2E,
            Key.LWin => 0x5B,
            Key.RWin => 0x5C,
            Key.Apps => 0x5D,
            Key.Multiply => 0x6A,
            Key.Add => 0x6B,
            Key.Separator => 0x6C,
            Key.Subtract => 0x6D,
            Key.Decimal => 0x6E,
            Key.Divide => 0x6F,
            Key.NumLock => 0x90,
            Key.Scroll => 0x91,
            Key.LeftShift => 0xA0,
            Key.RightShift => 0xA1,
            Key.LeftCtrl => 0xA2,
            Key.RightCtrl => 0xA3,
            Key.LeftAlt => 0xA4,
            Key.RightAlt => 0xA5,
            Key.VolumeMute => 0xAD,
            Key.VolumeDown => 0xAE,
            Key.VolumeUp => 0xAF,
            Key.MediaNextTrack => 0xB0,
            Key.MediaPreviousTrack => 0xB1,
            Key.MediaStop => 0xB2,
            Key.MediaPlayPause => 0xB3,
            Key.OemSemicolon => 0xBA,
            Key.OemPlus => 0xBB,
            Key.OemComma => 0xBC,
            Key.OemMinus => 0xBD,
            Key.OemPeriod => 0xBE,
            Key.OemQuestion => 0xBF,
            Key.OemTilde => 0xC0,
            Key.OemOpenBrackets => 0xDB,
            Key.OemPipe => 0xDC,
            Key.OemCloseBrackets => 0xDD,
            Key.OemQuotes => 0xDE,
            Key.OemBackslash => 0xE2,
            _ => 0,
        };
    }
}
