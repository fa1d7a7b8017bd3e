using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace BelneTor.Tests.Core;

/// <summary>
/// The saved-device, session-history and device-id stores fix their paths under LocalApplicationData on first use;
/// pointing XDG_DATA_HOME at a temporary folder before any test runs keeps every test off the real home.
/// </summary>
internal static class TempHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "belnetor-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath answers "" for a folder that does not exist, so it is made first.
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        // The test host is ended without its exit handlers, so homes of runs that are gone are removed here.
        foreach (var stale in Directory.EnumerateDirectories(Path.GetTempPath(), "belnetor-tests-*"))
        {
            if (!int.TryParse(stale[(stale.LastIndexOf('-') + 1)..], out var pid) || Exists(pid)) continue;
            try { Directory.Delete(stale, recursive: true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    private static bool Exists(int pid)
    {
        try { using var p = System.Diagnostics.Process.GetProcessById(pid); return !p.HasExited; }
        catch (ArgumentException) { return false; }
    }
}

/// <summary>A clock that only moves when told.</summary>
internal sealed class ManualTime(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>Answers every request through a function; records the requests it saw.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        return Task.FromResult(answer(request));
    }
}

/// <summary>A P-256 key made for one test run; it signs answers the way the services sign theirs.</summary>
internal sealed class TestSigner : IDisposable
{
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public string PublicKeyPem => _key.ExportSubjectPublicKeyInfoPem();

    public HttpResponseMessage Signed(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var response = new HttpResponseMessage(status) { Content = new ByteArrayContent(body) };
        response.Headers.Add("X-BelneTor-Signature",
            Convert.ToBase64String(_key.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)));
        return response;
    }

    public static HttpResponseMessage Unsigned(string json) =>
        new(HttpStatusCode.OK) { Content = new StringContent(json) };

    public void Dispose() => _key.Dispose();
}
