using Avalonia;
using BelneTor.Client.Services;

namespace BelneTor.Client;

public static class Program
{
    internal static SingleInstance? Instance { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        // Same-exe relaunch mode: the new version runs this to swap itself in
        // while the previous process exits (see UpdateInstaller).
        if (args.Length == 3 && args[0] == "--apply-update")
        {
            // This is handled before the guard, so applying an update never needs to acquire it.
            Environment.Exit(UpdateInstaller.Apply(args[1], args[2]));
            return;
        }

        // Off Windows the per-user data folder may not exist yet, and until it does every store
        // that asks for it gets an empty path; asking once with Create makes it.
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

        // The guard is held for the whole desktop lifetime and released when Main returns. A
        // second copy gets null and exits without showing any UI.
        using var single = SingleInstance.TryAcquire("BelneTor.SingleInstance");
        if (single is null)
        {
            return;
        }
        Instance = single;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Used by both Main() and the Avalonia designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder
            .Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
