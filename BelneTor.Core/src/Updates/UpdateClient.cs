using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using BelneTor.Core.Security;

namespace BelneTor.Core.Updates;

/// <summary>
/// Asks "is there something newer than this build?" and nothing else. It does not install,
/// so this stops at a file that is on disk, is exactly the size the server named, and hashes
/// to the SHA-256 the signed answer named.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    public const string ChannelStable = "stable";
    public const string ChannelBeta = "beta";
    public const string Arch = "x64";

    /// <summary>How far apart this machine's clock and the server's clock may be, either way.</summary>
    public static readonly TimeSpan MaxClockSkew = TimeSpan.FromHours(24);

    public const string ProductionPublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEFZf1OeZfBZ0g7tZoql4SWCqoDQ3k\nDNw7lbSH9BU1aFDAbvoW1zq8xsx46UEFt7IZCh/U9H3XF8Nvdmt7v8i5QQ==\n-----END PUBLIC KEY-----";

    private const int MaxAnswerBytes = 65536;
    /// <summary>
    /// 300 MiB, which is 314,572,800 bytes. An offer above this is rejected before any download
    /// starts.
    /// </summary>
    private const long MaxFileBytes = 300L * 1024 * 1024;
    private const int MaxNotesLength = 20000;

    private readonly UpdateClientOptions _options;
    private readonly HttpClient _http;
    private readonly ECDsa _publicKey;
    private readonly string _directory;

    /// <exception cref="ArgumentException">
    /// The public key could not be parsed — everything else can degrade gracefully, verifying cannot.
    /// </exception>
    public UpdateClient(UpdateClientOptions? options = null)
    {
        _options = options ?? new UpdateClientOptions();
        _publicKey = LicenseSignature.LoadPublicKey(_options.PublicKeyPem);

        _directory = _options.DataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelneTor",
            "updates");

        // Redirects are off for the client's own handler, so a 3xx is not followed and ends up as
        // a non-OK status. A handler passed in is used with its own redirect setting and is not
        // disposed here.
        _http = new HttpClient(
            _options.Handler ?? new HttpClientHandler { AllowAutoRedirect = false },
            disposeHandler: _options.Handler is null)
        {
            // There is no client-wide timeout, so every deadline comes from a token. CheckAsync
            // adds 20 seconds, and DownloadAsync has only the caller's token.
            BaseAddress = _options.ApiBase,
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"BelneTor/{_options.CurrentVersion}");
    }

    /// <summary>
    /// The address the browser comes to when somebody asks for a build by hand. Built from
    /// the same single site origin the API base is built from instead of being a second copy of it.
    /// </summary>
    public static string DownloadUrl(string siteOrigin, SemVer version) =>
        $"{siteOrigin}/indir/dosya/{version.Text}";

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        if (!SemVer.TryParse(_options.CurrentVersion, out var current))
        {
            return new UpdateCheckResult(UpdateCheckKind.Unavailable, Reason: $"bu uygulamanın sürümü okunamadı ({_options.CurrentVersion})");
        }

        // Any value other than beta, including null, means stable, so an unknown setting never
        // asks for pre-releases.
        var channel = _options.Channel == ChannelBeta ? ChannelBeta : ChannelStable;

        // Linked so the 20 second deadline and the caller's cancellation both stop the request.
        // The catch tells them apart by ct.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));

        try
        {
            var uri = $"app/update?channel={channel}&current={Uri.EscapeDataString(current.Text)}&arch={Arch}";
            // Headers only, so the body is not buffered before ReadBoundedAsync caps it.
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);

            switch (response.StatusCode)
            {
                case HttpStatusCode.NoContent:
                    return new UpdateCheckResult(UpdateCheckKind.UpToDate);

                case HttpStatusCode.TooManyRequests:
                case HttpStatusCode.ServiceUnavailable:
                    return new UpdateCheckResult(
                        UpdateCheckKind.RetryLater,
                        RetryAfter: RetryAfterOf(response) ?? TimeSpan.FromMinutes(30));
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return new UpdateCheckResult(UpdateCheckKind.Unavailable, Reason: $"beklenmeyen yanıt {(int)response.StatusCode}");
            }

            var body = await ReadBoundedAsync(response.Content, MaxAnswerBytes, timeout.Token).ConfigureAwait(false);
            if (body is null)
            {
                return new UpdateCheckResult(UpdateCheckKind.Unavailable, Reason: "yanıt çok büyük");
            }

            // The signature covers the raw bytes exactly as received, so it is checked before
            // parsing and the body must not be re-encoded.
            response.Headers.TryGetValues("X-BelneTor-Signature", out var signatures);
            var signature = signatures?.FirstOrDefault();
            if (!LicenseSignature.Verify(body, signature, _publicKey))
            {
                return new UpdateCheckResult(UpdateCheckKind.Unavailable, Reason: "imzasız ya da imzası tutmayan yanıt");
            }

            return Validate(body, current, channel);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            // A check is best effort - being offline is not an error, it is part of the product.
            if (ct.IsCancellationRequested)
            {
                // Only the caller's own cancellation propagates. The internal 20 second timeout
                // becomes Unavailable.
                throw;
            }

            return new UpdateCheckResult(UpdateCheckKind.Unavailable, Reason: $"sunucuya ulaşılamadı ({ex.GetType().Name})");
        }
    }

    /// <summary>
    /// The answer is signed, so everything in it has already been produced by the server.
    /// These checks are not distrust of the server - they exist so that a replayed answer,
    /// or one left behind at a path only an attacker controls, cannot steer anything.
    /// </summary>
    private UpdateCheckResult Validate(byte[] body, SemVer current, string channel)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return Reject("yanıt bir nesne değil");
            }

            var versionText = JsonString(root, "version");
            var channelText = JsonString(root, "channel");
            var urlText = JsonString(root, "url");
            var sha256 = JsonString(root, "sha256");
            var notes = JsonString(root, "notes");
            var publishedText = JsonString(root, "publishedAtUtc");
            var issuedText = JsonString(root, "issuedAtUtc");

            // size must be a JSON integer that fits in Int64, and mandatory must be a literal true
            // or false, not a string.
            if (!root.TryGetProperty("size", out var sizeElement) || !sizeElement.TryGetInt64(out var size)
                || !root.TryGetProperty("mandatory", out var mandatoryElement)
                || (mandatoryElement.ValueKind != JsonValueKind.True && mandatoryElement.ValueKind != JsonValueKind.False))
            {
                return Reject("eksik alan");
            }

            if (!TryParseUtc(issuedText, out var issuedAt))
            {
                return Reject("issuedAtUtc okunamadı");
            }

            // The issue time is inside the signature, so this check refuses an answer that is
            // far too old without refusing one from a machine with a drifting clock.
            var now = _options.Time.GetUtcNow().UtcDateTime;
            // The accepted window is 48 hours wide. At 12:00 now, an issue time from 12:00 the day
            // before to 12:00 the day after passes.
            if (issuedAt < now - MaxClockSkew || issuedAt > now + MaxClockSkew)
            {
                return Reject("yanıt güncel değil");
            }

            if (!SemVer.TryParse(versionText, out var offered))
            {
                return Reject("sürüm numarası geçersiz");
            }

            // Strictly newer - "offered newer" is otherwise indistinguishable from a replayed
            // answer naming the build that had just been installed.
            if (!offered.IsNewerThan(current))
            {
                return Reject("önerilen sürüm daha yeni değil");
            }

            if (channelText != ChannelStable && channelText != ChannelBeta)
            {
                return Reject("kanal geçersiz");
            }

            // A stable client takes only a stable-labelled build that is not a pre-release. A beta
            // client takes either label.
            if (channel == ChannelStable && (channelText != ChannelStable || offered.IsPreRelease))
            {
                return Reject("kararlı kanalda beta sürüm önerildi");
            }

            // The address is fixed by the site origin and the version - there is nothing else
            // for it to be, and accepting one that looks different invites a crafted answer.
            var expectedUrl = DownloadUrl(_options.SiteOrigin, offered);
            if (urlText != expectedUrl)
            {
                return Reject("indirme adresi beklenenden farklı");
            }

            // Only lowercase hex is allowed, because later comparisons are ordinal against
            // ToLowerInvariant output. An uppercase digest could never match.
            if (sha256 is not { Length: 64 } || sha256.Any(static c => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))))
            {
                return Reject("SHA-256 özeti geçersiz");
            }

            // Zero is excluded as well, because download progress divides by Size.
            if (size <= 0 || size > MaxFileBytes)
            {
                return Reject("dosya boyutu geçersiz");
            }

            if (notes is null || notes.Length > MaxNotesLength)
            {
                return Reject("sürüm notu geçersiz");
            }

            // publishedAtUtc is optional. If it is absent or unreadable, publishedAt stays
            // default(DateTime).
            TryParseUtc(publishedText, out var publishedAt);
            var offer = new UpdateOffer(
                offered,
                channelText,
                new Uri(expectedUrl),
                sha256,
                size,
                notes,
                mandatoryElement.GetBoolean(),
                publishedAt);

            return new UpdateCheckResult(UpdateCheckKind.Available, Offer: offer);
        }
        catch (JsonException)
        {
            return Reject("yanıt JSON değil");
        }

        UpdateCheckResult Reject(string reason) => new(UpdateCheckKind.Unavailable, Reason: reason);
    }

    /// <summary>
    /// Into the user's own local data, and hashed as it is written, so nothing has to be read a
    /// second time for the hash. The server's byte count is checked the moment it arrives rather
    /// than at the end.
    /// </summary>
    /// <exception cref="UpdateRejectedException">The download did not match what was agreed.</exception>
    public async Task<VerifiedUpdate> DownloadAsync(UpdateOffer offer, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_directory);
        // Clears every earlier download first, including leftover .part files, since keep is null.
        RemoveOldFiles(keep: null);

        var final = Path.Combine(_directory, $"BelneTor-{offer.Version.Text}.exe");
        // Bytes go to .part, so the final name only ever holds a file that passed both the size
        // and hash checks.
        var part = final + ".part";

        using (var request = new HttpRequestMessage(HttpMethod.Get, offer.Url))
        using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new UpdateRejectedException($"indirme yanıtı {(int)response.StatusCode}");
            }

            // A missing Content-Length is allowed, and the loop below enforces the size instead.
            if (response.Content.Headers.ContentLength is { } announced && announced != offer.Size)
            {
                throw new UpdateRejectedException("dosya boyutu sürüm bilgisiyle uyuşmuyor");
            }

            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            try
            {
                await using (var file = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                await using (var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // Checked before hashing and writing, so no more than Size bytes ever
                        // reach disk.
                        if (total > offer.Size)
                        {
                            throw new UpdateRejectedException("dosya beklenenden büyük");
                        }

                        hash.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        // Reports a fraction from 0 to 1. For example, 40 MiB of a 200 MiB file
                        // reports 0.2.
                        progress?.Report((double)total / offer.Size);
                    }
                }

                if (total != offer.Size)
                {
                    throw new UpdateRejectedException("dosya eksik indi");
                }

                if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != offer.Sha256)
                {
                    throw new UpdateRejectedException("SHA-256 özeti tutmadı");
                }
            }
            catch
            {
                // Any failure, cancellation included, removes the partial file.
                TryDelete(part);
                throw;
            }
        }

        // overwrite replaces an earlier download of the same version.
        File.Move(part, final, overwrite: true);

        // Reopened, and left open, before anything else runs - from here on nothing that can
        // write to the path is running.
        var readLock = new FileStream(final, FileMode.Open, FileAccess.Read, FileShare.Read);
        try
        {
            // Hashed again because the file was unlocked between the move and this open. This hash
            // covers the bytes now held under the read share.
            if (Convert.ToHexString(await SHA256.HashDataAsync(readLock, ct).ConfigureAwait(false)).ToLowerInvariant() != offer.Sha256)
            {
                throw new UpdateRejectedException("dosya indirildikten sonra değişti");
            }

            // Rewound so the holder of VerifiedUpdate can read from the start.
            readLock.Position = 0;
            return new VerifiedUpdate(final, readLock, offer);
        }
        catch
        {
            // Disposed before deleting, because the open handle would otherwise block deletion.
            readLock.Dispose();
            TryDelete(final);
            throw;
        }
    }

    public void RemoveOldFiles(string? keep = null)
    {
        if (!Directory.Exists(_directory))
        {
            return;
        }

        // The pattern matches both .exe and .exe.part files. keep is compared ignoring case.
        foreach (var path in Directory.EnumerateFiles(_directory, "BelneTor-*.exe*"))
        {
            if (!string.Equals(path, keep, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(path);
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// An absent or non-string property gives null, which the checks in Validate then reject.
    /// </summary>
    private static string? JsonString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <summary>
    /// Text without an offset is taken as UTC, and text with an offset is converted to UTC.
    /// </summary>
    private static bool TryParseUtc(string? text, out DateTime value) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);

    private TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var retry = response.Headers.RetryAfter;
        if (retry?.Delta is { } delta)
        {
            return delta;
        }

        if (retry?.Date is { } at)
        {
            // A date is turned into a delta against the injected clock, so a date already past
            // gives a negative span.
            return at - _options.Time.GetUtcNow();
        }

        return null;
    }

    /// <summary>Null when the body is already known not to fit, so an enormous answer is never buffered whole.</summary>
    private static async Task<byte[]?> ReadBoundedAsync(HttpContent content, int max, CancellationToken ct)
    {
        // An unknown length compares false here and falls through to the counting loop.
        if (content.Headers.ContentLength > max)
        {
            return null;
        }

        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // Stops as soon as the total would pass max. A body of exactly max bytes is accepted.
            if (buffer.Length + read > max)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    public void Dispose()
    {
        _http.Dispose();
        _publicKey.Dispose();
    }
}
