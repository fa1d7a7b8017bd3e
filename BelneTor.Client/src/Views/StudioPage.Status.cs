using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace BelneTor.Client.Views;

public partial class StudioPage : UserControl
{
    private void PostStatus(string status)
    {
        // Can be called from any thread; ShowStatus then runs later on the UI thread.
        Dispatcher.UIThread.Post(() => ShowStatus(status));
    }
}
