using BelneTor.Client.Services;
using BelneTor.Core.Updates;
using Xunit;

namespace BelneTor.Tests.App;

public class SingleInstanceTests
{
    [Fact]
    public async Task Second_copy_gets_null_and_brings_the_first_to_the_front()
    {
        var name = "BelneTor.Test." + Guid.NewGuid().ToString("N");
        var activated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        using (var first = SingleInstance.TryAcquire(name))
        {
            Assert.NotNull(first);
            first.ListenForActivation(() => activated.TrySetResult());

            Assert.Null(SingleInstance.TryAcquire(name));
            await activated.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        // Released with the guard, so the next start owns it again.
        using var next = SingleInstance.TryAcquire(name);
        Assert.NotNull(next);
    }
}

public class UpdateInstallerTests
{
    [Fact]
    public void Launch_off_Windows_refuses_and_releases_the_download()
    {
        if (OperatingSystem.IsWindows()) return;
        var path = Path.GetTempFileName();
        try
        {
            var offer = new UpdateOffer(SemVer.TryParse("9.0.0", out var v) ? v : null!, "stable",
                new Uri("https://site.test/indir/dosya/9.0.0"), new string('0', 64), 1, "", false, default);
            var verified = new VerifiedUpdate(path, new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), offer);

            Assert.Throws<InvalidOperationException>(() => UpdateInstaller.Launch(verified, "/opt/belnetor/BelneTor"));
            Assert.NotEqual(0, UpdateInstaller.Apply("/opt/belnetor/BelneTor", "1"));
            using var reopened = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
