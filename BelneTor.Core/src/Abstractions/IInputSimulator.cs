namespace BelneTor.Core.Abstractions;

public interface IInputSimulator
{
    /// <summary>
    /// screen is where the viewer's coordinates land; its X and Y are virtual desktop values and
    /// may be negative.
    /// </summary>
    void SimulateMouse(Protocol.MouseEventMessage msg, ScreenArea screen);
    void SimulateKeyboard(Protocol.KeyboardEventMessage msg);
}

/// <summary>Captured screen area (virtual desktop coordinates, pixels) the viewer's mouse coordinates
/// map onto: the whole desktop, or a single display when screen selection is used.</summary>
public sealed record ScreenArea(int X, int Y, int Width, int Height);
