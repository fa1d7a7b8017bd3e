using BelneTor.Core.Abstractions;

namespace BelneTor.Input;

/// <summary>
/// The input injection for this machine. Windows SendInput is not part of this build; the X11
/// stand-in (stubs/X11InputSimulator.cs) drives the X display through XTest instead.
/// </summary>
public static class InputSimulatorFactory
{
    public static IInputSimulator Create() => new X11InputSimulator();
}
