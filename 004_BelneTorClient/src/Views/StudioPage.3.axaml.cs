using Avalonia.Controls;

namespace BelneTor.Client.Views;

public partial class StudioPage : UserControl
{
    /// <summary>
    /// None is the idle state; Move and Resize are mutually exclusive.
    /// </summary>
    private enum DragMode { None, Move, Resize }
}
