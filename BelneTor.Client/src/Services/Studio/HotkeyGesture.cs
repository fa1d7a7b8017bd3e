using System.Globalization;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// A global shortcut: modifiers plus a Windows virtual-key code. Text form is "Ctrl+Shift+F9";
/// <see cref="TryParse"/> reads back what <see cref="ToString"/> writes.
/// </summary>
public readonly record struct HotkeyGesture(HotkeyModifiers Modifiers, int KeyCode)
{
    private static readonly (HotkeyModifiers Flag, string Name)[] ModifierNames =
    [
        (HotkeyModifiers.Ctrl, "Ctrl"), (HotkeyModifiers.Alt, "Alt"),
        (HotkeyModifiers.Shift, "Shift"), (HotkeyModifiers.Win, "Win"),
    ];

    private static readonly Dictionary<int, string> KeyNames = new()
    {
        [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x13] = "Pause", [0x14] = "CapsLock",
        [0x1B] = "Esc", [0x20] = "Space", [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End",
        [0x24] = "Home", [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
        [0x2C] = "PrintScreen", [0x2D] = "Insert", [0x2E] = "Delete",
        [0x6A] = "NumMultiply", [0x6B] = "NumAdd", [0x6D] = "NumSubtract", [0x6E] = "NumDecimal",
        [0x6F] = "NumDivide",
    };

    public override string ToString()
    {
        var modifiers = Modifiers;
        var parts = ModifierNames.Where(m => modifiers.HasFlag(m.Flag)).Select(m => m.Name).ToList();
        parts.Add(KeyName(KeyCode));
        return string.Join("+", parts);
    }

    public static bool TryParse(string? text, out HotkeyGesture gesture)
    {
        gesture = default;
        var parts = (text ?? "").Split('+', StringSplitOptions.TrimEntries);
        if (parts.Length == 0 || parts[^1].Length == 0) return false;
        var modifiers = HotkeyModifiers.None;
        foreach (var part in parts[..^1])
        {
            var match = ModifierNames.FirstOrDefault(m => string.Equals(m.Name, part, StringComparison.OrdinalIgnoreCase));
            if (match.Name == null) return false;
            modifiers |= match.Flag;
        }
        var key = ParseKey(parts[^1]);
        if (key == 0) return false;
        gesture = new HotkeyGesture(modifiers, key);
        return true;
    }

    /// <summary>
    /// A global shortcut needs Ctrl, Alt or Win and a main key that is not itself a modifier, so
    /// plain typing never triggers it.
    /// </summary>
    public bool IsAllowed(out string reason)
    {
        reason = "";
        if (KeyCode is <= 0 or > 0xFE || KeyCode is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or (>= 0xA0 and <= 0xA5))
        {
            reason = "Bu tuş kısayol olarak kullanılamaz";
            return false;
        }
        if ((Modifiers & (HotkeyModifiers.Ctrl | HotkeyModifiers.Alt | HotkeyModifiers.Win)) == 0)
        {
            reason = "Kısayol Ctrl, Alt veya Win tuşlarından birini içermeli";
            return false;
        }
        return true;
    }

    private static string KeyName(int code) => code switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)code).ToString(),
        >= 0x60 and <= 0x69 => "Num" + (code - 0x60),
        >= 0x70 and <= 0x87 => "F" + (code - 0x6F),
        _ => KeyNames.TryGetValue(code, out var name) ? name : "0x" + code.ToString("X2", CultureInfo.InvariantCulture),
    };

    private static int ParseKey(string name)
    {
        if (name.Length == 1 && char.IsAsciiLetterOrDigit(name[0])) return char.ToUpperInvariant(name[0]);
        if (name.Length > 1 && (name[0] is 'F' or 'f') && int.TryParse(name.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out var f) && f is >= 1 and <= 24)
            return 0x6F + f;
        if (name.StartsWith("Num", StringComparison.OrdinalIgnoreCase) && name.Length == 4 && char.IsAsciiDigit(name[3]))
            return 0x60 + (name[3] - '0');
        if (name.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) && hex is > 0 and <= 0xFE)
            return hex;
        return KeyNames.FirstOrDefault(k => string.Equals(k.Value, name, StringComparison.OrdinalIgnoreCase)).Key;
    }
}
