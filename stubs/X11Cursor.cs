// Stand-in for the Windows cursor calls (GetCursorPos / GetCursorInfo with the cursor's icon, and
// GetAsyncKeyState(VK_CONTROL)) that CursorCompositor and RemoteCursorPresenter draw from: the pointer
// position and Ctrl state come from XQueryPointer on the display named by DISPLAY; the shape is a
// plain arrow.
using BelneTor.Stubs;

namespace BelneTor.Client.Services;

/// <summary>A cursor picture: BGRA with straight alpha, Width*Height*4 bytes, hot spot inside it.</summary>
public sealed record CursorImage(byte[] Bgra, int Width, int Height, int HotX, int HotY);

public static class X11Cursor
{
    /// <summary>Pointer position in virtual-desktop pixels and whether Ctrl is held; false when there
    /// is no display to ask.</summary>
    public static bool TryGetState(out int x, out int y, out bool ctrlDown)
    {
        var (ok, px, py, mask) = X11.Use(display =>
            X11.XQueryPointer(display, X11.DefaultRoot(display), out _, out _, out int rx, out int ry,
                out _, out _, out uint m) ? (true, rx, ry, m) : (false, 0, 0, 0u),
            (false, 0, 0, 0u));
        x = px;
        y = py;
        ctrlDown = (mask & X11.ControlMask) != 0;
        return ok;
    }

    /// <summary>The pointer's picture: the plain arrow, hot spot at its tip (0, 0).</summary>
    public static CursorImage Arrow { get; } = BuildArrow(
        "X           ",
        "XX          ",
        "X.X         ",
        "X..X        ",
        "X...X       ",
        "X....X      ",
        "X.....X     ",
        "X......X    ",
        "X.......X   ",
        "X........X  ",
        "X.........X ",
        "X......XXXXX",
        "X...X..X    ",
        "X..XX..X    ",
        "X.X  X..X   ",
        "XX   X..X   ",
        "X     X..X  ",
        "      X..X  ",
        "       XX   ");

    private static CursorImage BuildArrow(params string[] rows)
    {
        int w = rows[0].Length, h = rows.Length;
        var bgra = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                char c = rows[y][x];
                if (c == ' ') continue;
                byte v = c == '.' ? (byte)0xFF : (byte)0;
                int i = (y * w + x) * 4;
                bgra[i] = bgra[i + 1] = bgra[i + 2] = v;
                bgra[i + 3] = 0xFF;
            }
        return new CursorImage(bgra, w, h, 0, 0);
    }
}
