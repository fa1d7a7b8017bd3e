// Stand-in for the Windows SendInput injection behind InputSimulatorFactory: applies the viewer's
// mouse and keyboard to the X display named by DISPLAY through XTest. Keys arrive as Windows
// virtual-key codes (the wire format) and are mapped to X keysyms.
using BelneTor.Core.Abstractions;
using BelneTor.Core.Protocol;
using BelneTor.Stubs;

namespace BelneTor.Input;

public sealed class X11InputSimulator : IInputSimulator
{
    public void SimulateMouse(MouseEventMessage msg, ScreenArea screen)
    {
        // Viewer coordinates are pixels of the captured area; the area's origin places them on the desktop.
        int x = screen.X + Math.Clamp(msg.X, 0, Math.Max(0, screen.Width - 1));
        int y = screen.Y + Math.Clamp(msg.Y, 0, Math.Max(0, screen.Height - 1));
        X11.Use(display =>
        {
            X11.XTestFakeMotionEvent(display, -1, x, y, 0);
            switch (msg.Action)
            {
                case MouseAction.LeftDown or MouseAction.LeftUp:
                    X11.XTestFakeButtonEvent(display, 1, msg.Action == MouseAction.LeftDown, 0); break;
                case MouseAction.MiddleDown or MouseAction.MiddleUp:
                    X11.XTestFakeButtonEvent(display, 2, msg.Action == MouseAction.MiddleDown, 0); break;
                case MouseAction.RightDown or MouseAction.RightUp:
                    X11.XTestFakeButtonEvent(display, 3, msg.Action == MouseAction.RightDown, 0); break;
                case MouseAction.Scroll when msg.ScrollDelta != 0:
                    // One wheel notch is 120 (WHEEL_DELTA); X buttons 4 and 5 are one notch up and down.
                    uint button = msg.ScrollDelta > 0 ? 4u : 5u;
                    for (int i = Math.Max(1, Math.Abs(msg.ScrollDelta) / 120); i > 0; i--)
                    {
                        X11.XTestFakeButtonEvent(display, button, true, 0);
                        X11.XTestFakeButtonEvent(display, button, false, 0);
                    }
                    break;
            }
            return X11.XSync(display, false);
        }, 0);
    }

    public void SimulateKeyboard(KeyboardEventMessage msg)
    {
        var keysym = ToKeysym(msg.VirtualKeyCode);
        if (keysym == 0)
            return;
        X11.Use(display =>
        {
            var keycode = X11.XKeysymToKeycode(display, keysym);
            if (keycode != 0)
                X11.XTestFakeKeyEvent(display, keycode, msg.IsKeyDown, 0);
            return X11.XSync(display, false);
        }, 0);
    }

    /// <summary>Windows virtual-key code to X keysym (X11/keysymdef.h); 0 when X has no such key.</summary>
    internal static nuint ToKeysym(ushort vk) => vk switch
    {
        >= 0x41 and <= 0x5A => (nuint)(vk + 0x20),              // A..Z -> a..z
        >= 0x30 and <= 0x39 or 0x20 => vk,                      // digits, space
        >= 0x60 and <= 0x69 => (nuint)(0xFFB0 + vk - 0x60),     // numpad digits
        >= 0x70 and <= 0x87 => (nuint)(0xFFBE + vk - 0x70),     // F1..F24
        >= 0x6A and <= 0x6F => (nuint)(0xFFAA + vk - 0x6A),     // * + separator - . /
        0x08 or 0x09 or 0x0D or 0x13 or 0x1B => (nuint)(0xFF00 | vk), // back, tab, enter, pause, esc
        0x0C => 0xFF0B, 0x14 => 0xFFE5,
        0x21 => 0xFF55, 0x22 => 0xFF56, 0x23 => 0xFF57, 0x24 => 0xFF50,
        0x25 => 0xFF51, 0x26 => 0xFF52, 0x27 => 0xFF53, 0x28 => 0xFF54,
        0x2C => 0xFF61, 0x2D => 0xFF63, 0x2E => 0xFFFF,
        0x5B => 0xFFEB, 0x5C => 0xFFEC, 0x5D => 0xFF67, 0x90 => 0xFF7F, 0x91 => 0xFF14,
        0x10 or 0xA0 => 0xFFE1, 0xA1 => 0xFFE2, 0x11 or 0xA2 => 0xFFE3, 0xA3 => 0xFFE4,
        0x12 or 0xA4 => 0xFFE9, 0xA5 => 0xFFEA,
        0xAD => 0x1008FF12, 0xAE => 0x1008FF11, 0xAF => 0x1008FF13,
        0xB0 => 0x1008FF17, 0xB1 => 0x1008FF16, 0xB2 => 0x1008FF15, 0xB3 => 0x1008FF14,
        0xBA => ';', 0xBB => '=', 0xBC => ',', 0xBD => '-', 0xBE => '.', 0xBF => '/',
        0xC0 => '`', 0xDB => '[', 0xDC => '\\', 0xDD => ']', 0xDE => '\'', 0xE2 => '<',
        _ => 0,
    };
}
