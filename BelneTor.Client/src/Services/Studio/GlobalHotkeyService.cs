using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace BelneTor.Client.Services.Studio;

/// <summary>
/// System-wide shortcuts through RegisterHotKey. The registrations belong to one dedicated thread
/// that runs a message loop; <see cref="ApplyAsync"/> hands it the new set and gets back the
/// action ids Windows refused (another program owns the gesture). Windows only.
/// </summary>
public sealed class GlobalHotkeyService : IDisposable
{
    private const uint WmHotkey = 0x0312, WmApp = 0x8000, WmQuit = 0x0012, ModNoRepeat = 0x4000;

    private readonly Thread _thread;
    private readonly TaskCompletionSource<uint> _threadId = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly ConcurrentQueue<(Dictionary<string, HotkeyGesture> Bindings, TaskCompletionSource<IReadOnlyList<string>> Done)> _requests = new();
    private readonly Dictionary<int, string> _registered = new();

    /// <summary>Raised on the hotkey thread with the action id.</summary>
    public event Action<string>? Pressed;

    public GlobalHotkeyService()
    {
        _thread = new Thread(Loop) { IsBackground = true, Name = "BelneTor hotkeys" };
        _thread.Start();
    }

    public async Task<IReadOnlyList<string>> ApplyAsync(Dictionary<string, HotkeyGesture> bindings)
    {
        var done = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        _requests.Enqueue((new Dictionary<string, HotkeyGesture>(bindings), done));
        PostThreadMessage(await _threadId.Task.ConfigureAwait(false), WmApp, 0, 0);
        return await done.Task.ConfigureAwait(false);
    }

    private void Loop()
    {
        // PeekMessage creates the thread's message queue before anyone posts to it.
        PeekMessage(out _, 0, 0, 0, 0);
        _threadId.SetResult(GetCurrentThreadId());
        while (GetMessage(out var msg, 0, 0, 0) > 0)
        {
            if (msg.Message == WmHotkey && _registered.TryGetValue((int)msg.WParam, out var action))
                Pressed?.Invoke(action);
            else if (msg.Message == WmApp)
                while (_requests.TryDequeue(out var request))
                    request.Done.SetResult(Register(request.Bindings));
        }
        Register(new Dictionary<string, HotkeyGesture>());
    }

    private List<string> Register(Dictionary<string, HotkeyGesture> bindings)
    {
        foreach (var id in _registered.Keys) UnregisterHotKey(0, id);
        _registered.Clear();
        var failed = new List<string>();
        var nextId = 1;
        foreach (var (action, gesture) in bindings)
        {
            uint mods = ModNoRepeat;
            if (gesture.Modifiers.HasFlag(HotkeyModifiers.Alt)) mods |= 1;
            if (gesture.Modifiers.HasFlag(HotkeyModifiers.Ctrl)) mods |= 2;
            if (gesture.Modifiers.HasFlag(HotkeyModifiers.Shift)) mods |= 4;
            if (gesture.Modifiers.HasFlag(HotkeyModifiers.Win)) mods |= 8;
            if (RegisterHotKey(0, nextId, mods, (uint)gesture.KeyCode)) _registered[nextId++] = action;
            else failed.Add(action);
        }
        return failed;
    }

    public void Dispose()
    {
        if (_threadId.Task.IsCompletedSuccessfully) PostThreadMessage(_threadId.Task.Result, WmQuit, 0, 0);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X, Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
    [DllImport("user32.dll")]
    private static extern int GetMessage(out Msg msg, nint hWnd, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out Msg msg, nint hWnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();
}
