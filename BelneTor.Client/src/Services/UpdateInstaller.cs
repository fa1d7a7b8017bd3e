using System.Diagnostics;
using System.Globalization;
using BelneTor.Core.Updates;

namespace BelneTor.Client.Services;

/// <summary>
/// Swaps a verified download in for the running executable. <see cref="Launch"/> starts the new build with
/// <c>--apply-update &lt;appPath&gt; &lt;pid&gt;</c>; that process runs <see cref="Apply"/> from Program.Main,
/// waits for this one to exit, copies itself over the installed file and starts it. The update feed serves
/// Windows executables, so both work on Windows only.
/// </summary>
public static class UpdateInstaller
{
    public const string ApplyArgument = "--apply-update";
    private static readonly TimeSpan ExitWait = TimeSpan.FromSeconds(30);

    /// <exception cref="InvalidOperationException">Not on Windows, or the process did not start.</exception>
    /// <exception cref="System.ComponentModel.Win32Exception">The file could not be started.</exception>
    public static void Launch(VerifiedUpdate verified, string appPath)
    {
        // The read lock is held until the new process has started, so the verified bytes are what runs.
        using (verified)
        {
            if (!OperatingSystem.IsWindows())
                throw new InvalidOperationException("Güncelleme kurulumu bu platformda desteklenmiyor");

            var start = new ProcessStartInfo(verified.Path) { UseShellExecute = false };
            start.ArgumentList.Add(ApplyArgument);
            start.ArgumentList.Add(appPath);
            start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            using var process = Process.Start(start)
                ?? throw new InvalidOperationException("Güncelleme başlatılamadı");
        }
    }

    /// <summary>Runs in the new build. Returns the process exit code: 0 when the installed file was replaced and started.</summary>
    public static int Apply(string appPath, string processId)
    {
        if (!OperatingSystem.IsWindows()) return 1;
        var self = Environment.ProcessPath;
        if (self is null || !int.TryParse(processId, NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
            return 2;

        try
        {
            using (var old = Process.GetProcessById(pid))
            {
                if (!old.WaitForExit(ExitWait)) return 3;
            }
        }
        catch (ArgumentException)
        {
            // Already gone.
        }

        try
        {
            // The old file can stay locked for a moment after its process exits.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    File.Copy(self, appPath, overwrite: true);
                    break;
                }
                catch (IOException) when (attempt < 20)
                {
                    Thread.Sleep(500);
                }
            }
            using var restarted = Process.Start(new ProcessStartInfo(appPath) { UseShellExecute = false });
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return 4;
        }
    }
}
