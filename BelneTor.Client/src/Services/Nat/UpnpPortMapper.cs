/*
 * Opens a TCP port on a local UPnP internet gateway so outside peers can reach this machine, and
 * keeps the lease alive until it is removed. MapAsync multicasts SSDP searches. For each responder
 * it reads the XML description, picks a WAN connection service, and checks that the router's
 * external address is public and matches the expected one. It then tries AddPortMapping over SOAP
 * on a few candidate ports. A successful mapping is stored with its gateway and local address, and
 * a background task re-adds it every half lease, raising MappingLost if that fails. One semaphore
 * serializes mapping, unmapping and disposal; every network-supplied URL must be plain http aimed
 * at the responder's IP, and every body is size-capped and parsed without DTDs.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BelneTor.Core;

namespace BelneTor.Client.Services.Nat;

/// <summary>
/// Holds at most one mapping at a time; after DisposeAsync, MapAtAsync throws
/// ObjectDisposedException.
/// </summary>
public sealed class UpnpPortMapper : IAsyncDisposable
{
    public const int LeaseSeconds = 3600;
    /// <summary>
    /// Half the lease: 3600 / 2.0 = 1800 s, so the mapping is re-added every 30 minutes, leaving a
    /// 30-minute margin before the lease would end.
    /// </summary>
    public static readonly TimeSpan RenewInterval = TimeSpan.FromSeconds(LeaseSeconds / 2.0);

    /// <summary>
    /// Size of the receive buffer for one SSDP reply datagram.
    /// </summary>
    private const int MaxSsdpResponseBytes = 2048;
    /// <summary>
    /// Upper bound for the device description body, also used as HttpClient's buffering limit.
    /// </summary>
    private const int MaxDescriptionBytes = 64 * 1024;
    /// <summary>
    /// Upper bound for SOAP response bodies, whether success or fault.
    /// </summary>
    private const int MaxSoapResponseBytes = 16 * 1024;

    /// <summary>
    /// UPnP error meaning the external port is already mapped elsewhere; MapAtAsync then tries the
    /// next candidate port.
    /// </summary>
    private const int ErrorConflictInMappingEntry = 718;
    /// <summary>
    /// UPnP error for a router that accepts only permanent mappings; MapAtAsync then gives up
    /// rather than leave a port open without a lease.
    /// </summary>
    private const int ErrorOnlyPermanentLeases = 725;

    /// <summary>
    /// WAN connection service types in order of preference; DescribeAsync tries each type across
    /// all services before moving to the next.
    /// </summary>
    private static readonly string[] ServiceTypes =
    {
        "urn:schemas-upnp-org:service:WANIPConnection:2",
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    };

    /// <summary>
    /// Applied to every responder, both to SSDP replies and again before a description is fetched.
    /// </summary>
    private readonly Func<IPAddress, bool> _isAcceptableGateway;

    private readonly HttpClient _http;

    /// <summary>
    /// Serializes MapAtAsync, UnmapAsync and DisposeAsync, so the mapping fields and _disposed
    /// change under one owner at a time.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Set together when a mapping succeeds and read by the renewal loop on each tick.
    /// </summary>
    private Gateway? _gateway;
    /// <summary>
    /// The live mapping; cleared on unmap and on failed renewal, which makes Current report null.
    /// </summary>
    private PortMapping? _mapping;
    private IPAddress? _internalClient;
    /// <summary>
    /// Cancels the renewal task; cancelled and disposed by UnmapLockedAsync.
    /// </summary>
    private CancellationTokenSource? _renewal;
    private bool _disposed;

    /// <param name="isAcceptableGateway">
    /// Yanıt veren cihazın ağ geçidi olarak kabul edilip edilmeyeceğini belirler.
    /// Varsayılan: özel adresli LAN.
    /// </param>
    public UpnpPortMapper(Func<IPAddress, bool>? isAcceptableGateway = null)
    {
        // Without a filter, NetworkUtils.IsPrivateLan decides which responders count as gateways.
        _isAcceptableGateway = isAcceptableGateway ?? NetworkUtils.IsPrivateLan;
        // Proxies are bypassed so requests go straight to the LAN device, and redirects are not
        // followed, so a reply cannot move a request to a host PointsAt never checked.
        // MaxResponseHeadersLength is in kilobytes, capping headers at 16 KB.
        _http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(3),
            MaxResponseHeadersLength = 16,
        })
        {
            // Every request, renewals included, fails with TaskCanceledException after 5 s;
            // IsNetworkOrFormat treats that as a network failure.
            Timeout = TimeSpan.FromSeconds(5),
            MaxResponseContentBufferSize = MaxDescriptionBytes,
        };
    }

    /// <summary>
    /// Progress and failure messages; may be raised from the renewal task's thread-pool thread.
    /// </summary>
    public event Action<string>? Diagnostic;

    /// <summary>Yenileme başarısız olduğunda çağrılır; aktarıcıya gerileme işareti.</summary>
    public event Action? MappingLost;

    /// <summary>
    /// Read without the lock; null before mapping, after unmap and after a failed renewal.
    /// </summary>
    public PortMapping? Current => _mapping;

    /// <summary>
    /// Dış adresi sunucunun gördüğüyle aynıysa dış portu bu bilgisayara yönlendirir,
    /// mümkünse yerel portla aynı numarayla. Eşleme başarısızsa null.
    /// </summary>
    public async Task<PortMapping?> MapAsync(int internalPort, IPAddress? expectedExternal, CancellationToken ct = default)
    {
        // Waits up to 2.5 s and returns at most four distinct description URLs.
        var gateways = await DiscoverAsync(TimeSpan.FromMilliseconds(2500), ct).ConfigureAwait(false);
        // Gateways are tried in reply order; the first that yields a mapping wins.
        foreach (var (location, responder) in gateways)
        {
            var mapping = await MapAtAsync(location, responder, internalPort, expectedExternal, ct).ConfigureAwait(false);
            if (mapping is not null)
            {
                return mapping;
            }
        }

        // An existing mapping reaches this point only when discovery found no gateway this time;
        // the message is suppressed then.
        if (_mapping is null)
        {
            Diagnostic?.Invoke("UPnP: yönlendirici bulunamadı ya da port açmayı desteklemiyor");
        }

        return null;
    }

    internal async Task<PortMapping?> MapAtAsync(
        Uri location, IPAddress responder, int internalPort, IPAddress? expectedExternal, CancellationToken ct)
    {
        // Cancelling ct while waiting throws here, before any state is touched.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // An existing mapping is returned as is, whatever port or expected address this call
            // asks for.
            if (_mapping is not null)
            {
                return _mapping;
            }

            Gateway? gateway;
            try
            {
                // A caller cancellation during the fetch is caught below like a network error and
                // yields null.
                gateway = await DescribeAsync(location, responder, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsNetworkOrFormat(ex))
            {
                Diagnostic?.Invoke("UPnP: yönlendirici açıklaması okunamadı (" + ex.GetType().Name + ")");
                return null;
            }

            // Null means the responder or URL was rejected or no usable service exists;
            // DescribeAsync has already reported why.
            if (gateway is null)
            {
                return null;
            }

            var external = await GetExternalAddressAsync(gateway, ct).ConfigureAwait(false);
            if (external is null)
            {
                return null;
            }

            if (!NetworkUtils.IsGlobalUnicast(external))
            {
                // Yönlendiricinin dış tarafı da özel: önünde başka bir NAT
                // var (ISS yönlendiricisi, operatör CGNAT'ı).
                Diagnostic?.Invoke("UPnP: yönlendiricinin dış adresi genel değil (önünde başka bir NAT var), aktarıcı kullanılacak");
                return null;
            }

            if (expectedExternal is not null && !Normalize(expectedExternal).Equals(Normalize(external)))
            {
                Diagnostic?.Invoke("UPnP: yönlendiricinin dış adresi sunucunun gördüğü adresle aynı değil, aktarıcı kullanılacak");
                return null;
            }

            // The router forwards to whichever local address the OS uses to reach it.
            var internalClient = LocalAddressFacing(gateway.Address);
            // Example: internalPort 9001 tries external 9001, then up to four random ports; only a
            // conflict (718) moves on to the next.
            foreach (var externalPort in CandidatePorts(internalPort))
            {
                try
                {
                    await AddMappingAsync(gateway, externalPort, internalPort, internalClient, ct)
                        .ConfigureAwait(false);
                }
                catch (UpnpException ex) when (ex.ErrorCode == ErrorConflictInMappingEntry)
                {
                    continue;
                }
                catch (UpnpException ex) when (ex.ErrorCode == ErrorOnlyPermanentLeases)
                {
                    Diagnostic?.Invoke("UPnP: yönlendirici yalnızca kalıcı port açıyor; güvenlik için kullanılmadı");
                    return null;
                }
                catch (Exception ex) when (IsNetworkOrFormat(ex) || ex is UpnpException)
                {
                    Diagnostic?.Invoke("UPnP: port açılamadı (" + ex.Message + ")");
                    return null;
                }

                // Set only after the router accepted the mapping and before StartRenewal, whose
                // loop reads these fields.
                _gateway = gateway;
                _internalClient = internalClient;
                _mapping = new PortMapping(external, externalPort, internalPort);
                StartRenewal();
                // LeaseSeconds / 60 is integer division: 3600 / 60 = 60 minutes.
                Diagnostic?.Invoke($"UPnP: {externalPort} numaralı dış port bu bilgisayara yönlendirildi ({LeaseSeconds / 60} dk kira, yenileniyor)");
                return _mapping;
            }

            // Every candidate port conflicted.
            Diagnostic?.Invoke("UPnP: uygun dış port bulunamadı");
            return null;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<IPAddress?> GetExternalAddressAsync(Gateway gateway, CancellationToken ct)
    {
        try
        {
            var data = await SoapAsync(gateway, "GetExternalIPAddress", Array.Empty<(string, string)>(), ct)
                .ConfigureAwait(false);
            // A missing NewExternalIPAddress gives null, which TryParse rejects, leading to the
            // message below.
            if (IPAddress.TryParse(data.GetValueOrDefault("NewExternalIPAddress"), out var address))
            {
                return Normalize(address);
            }

            Diagnostic?.Invoke("UPnP: yönlendirici dış adresini bildirmedi");
        }
        catch (Exception ex) when (IsNetworkOrFormat(ex) || ex is UpnpException)
        {
            Diagnostic?.Invoke("UPnP: dış adres sorulamadı (" + ex.Message + ")");
        }

        return null;
    }

    /// <summary>
    /// Deletes any mapping and stops renewal; with nothing mapped it only clears the renewal, so
    /// repeated calls are harmless.
    /// </summary>
    public async Task UnmapAsync()
    {
        // Takes no token, so it always waits for an in-progress MapAtAsync to finish.
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await UnmapLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Caller must hold _lock.
    /// </summary>
    private async Task UnmapLockedAsync()
    {
        // Renewal is cancelled first so the loop cannot re-add the port after deletion, and so its
        // failure handler sees cancellation rather than loss.
        _renewal?.Cancel();
        _renewal?.Dispose();
        _renewal = null;

        if (_gateway is not { } gateway || _mapping is not { } mapping)
        {
            return;
        }

        // Cleared before the SOAP call, so the mapping counts as gone even if the router is
        // unreachable.
        _mapping = null;
        try
        {
            // Its own 3 s limit, independent of any caller, bounds how long unmapping and disposal
            // can block.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await SoapAsync(gateway, "DeletePortMapping", new[]
            {
                ("NewRemoteHost", ""),
                ("NewExternalPort", mapping.ExternalPort.ToString(CultureInfo.InvariantCulture)),
                ("NewProtocol", "TCP"),
            }, timeout.Token).ConfigureAwait(false);
            Diagnostic?.Invoke("UPnP: yönlendirilen port kapatıldı");
        }
        catch (Exception ex) when (IsNetworkOrFormat(ex) || ex is UpnpException)
        {
            // Yönlendirici kira süresinin dolmasıyla temizleyecek.
        }
    }

    /// <summary>
    /// Starts a fire-and-forget loop that re-adds the same mapping every RenewInterval; its only
    /// link back is the token source stored in _renewal.
    /// </summary>
    private void StartRenewal()
    {
        var cts = new CancellationTokenSource();
        _renewal = cts;
        _ = Task.Run(async () =>
        {
            // The first tick comes one interval after start, 30 minutes after the mapping was
            // made.
            using var timer = new PeriodicTimer(RenewInterval);
            try
            {
                while (await timer.WaitForNextTickAsync(cts.Token).ConfigureAwait(false))
                {
                    // Fields are read without the lock; once UnmapLockedAsync has nulled _mapping,
                    // the loop ends on its next tick.
                    if (_gateway is not { } gateway || _mapping is not { } mapping || _internalClient is not { } client)
                    {
                        return;
                    }

                    try
                    {
                        // Re-adding the same ports and client refreshes the lease on the router.
                        await AddMappingAsync(gateway, mapping.ExternalPort, mapping.InternalPort, client, cts.Token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) when (IsNetworkOrFormat(ex) || ex is UpnpException)
                    {
                        // A renewal cut short by UnmapAsync or DisposeAsync is no lost mapping.
                        if (cts.IsCancellationRequested) return;
                        // Any uncancelled failure, including the 5 s HTTP timeout, counts as lost:
                        // Current turns null and MappingLost signals the caller.
                        _mapping = null;
                        Diagnostic?.Invoke("UPnP: port yenilenemedi (" + ex.Message + "), aktarıcı kullanılacak");
                        MappingLost?.Invoke();
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// One request serves both first mapping and renewal; NewEnabled 1 with LeaseSeconds asks for
    /// an active, expiring TCP mapping to internalClient.
    /// </summary>
    private Task AddMappingAsync(
        Gateway gateway, int externalPort, int internalPort, IPAddress internalClient, CancellationToken ct) =>
        SoapAsync(gateway, "AddPortMapping", new[]
        {
            ("NewRemoteHost", ""),
            ("NewExternalPort", externalPort.ToString(CultureInfo.InvariantCulture)),
            ("NewProtocol", "TCP"),
            ("NewInternalPort", internalPort.ToString(CultureInfo.InvariantCulture)),
            ("NewInternalClient", internalClient.ToString()),
            ("NewEnabled", "1"),
            ("NewPortMappingDescription", "BelneTor"),
            ("NewLeaseDuration", LeaseSeconds.ToString(CultureInfo.InvariantCulture)),
        }, ct);

    /// <summary>Yerel portla başlayan, ardından rastgele dış portlar deneyen aday dizisi.</summary>
    private static IEnumerable<int> CandidatePorts(int internalPort)
    {
        // The local port number is tried first, so peers see the same number whenever the router
        // allows it.
        yield return internalPort;
        for (var i = 0; i < 4; i++)
        {
            // The upper bound is exclusive, so ports fall in 20000 to 59999; repeats are possible.
            yield return Random.Shared.Next(20000, 60000);
        }
    }

    private async Task<List<(Uri Location, IPAddress Responder)>> DiscoverAsync(TimeSpan timeout, CancellationToken ct)
    {
        var found = new List<(Uri, IPAddress)>();
        // IPv4 only, matching the IPv4 SSDP multicast group used below.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // An ephemeral local port receives the unicast replies to the multicast search.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            var multicast = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
            foreach (var st in new[]
                     {
                         "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
                         "urn:schemas-upnp-org:device:InternetGatewayDevice:2",
                     })
            {
                // MX: 2 lets devices wait up to 2 s before replying, inside the 2.5 s window
                // MapAsync passes.
                var request = Encoding.ASCII.GetBytes(
                    "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + st + "\r\n\r\n");
                await socket.SendToAsync(request, SocketFlags.None, multicast, ct).ConfigureAwait(false);
            }
        }
        catch (SocketException ex)
        {
            // Send failures end discovery with an empty list rather than an exception.
            Diagnostic?.Invoke($"UPnP: yönlendirici aranamadı ({ex.SocketErrorCode})");
            return found;
        }

        // Adds the discovery deadline to the caller's token; only the deadline is swallowed below,
        // caller cancellation propagates.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(timeout);
        var buffer = new byte[MaxSsdpResponseBytes];
        while (found.Count < 4)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await socket.ReceiveFromAsync(
                        buffer,
                        SocketFlags.None,
                        new IPEndPoint(IPAddress.Any, 0),
                        window.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                break; // arama süresi doldu
            }
            catch (SocketException)
            {
                // A receive error ends discovery with whatever was found.
                break;
            }

            // Replies are dropped when the sender is unacceptable, the text lacks a 200 status or
            // usable LOCATION, or that location was already seen.
            if (result.RemoteEndPoint is not IPEndPoint remote ||
                !TryParseSsdpResponse(buffer.AsSpan(0, result.ReceivedBytes), remote.Address, out var location) ||
                found.Exists(f => f.Item1 == location))
            {
                continue;
            }

            // Stored normalized for the later PointsAt and gateway comparisons.
            found.Add((location!, Normalize(remote.Address)));
        }

        return found;
    }

    /// <summary>
    /// Accepts a datagram only from an acceptable gateway, with a status line starting HTTP/1.1
    /// 200, and a first LOCATION header that is an absolute http URL whose host is the sender's own
    /// IP literal.
    /// </summary>
    internal bool TryParseSsdpResponse(ReadOnlySpan<byte> datagram, IPAddress from, out Uri? location)
    {
        location = null;
        from = Normalize(from);
        // Yalnızca kabul edilebilir bir ağ geçidinden gelen yanıtlar dikkate alınır.
        if (!_isAcceptableGateway(from))
        {
            return false;
        }

        string text;
        try
        {
            text = Encoding.ASCII.GetString(datagram);
        }
        catch (ArgumentException)
        {
            return false;
        }

        var lines = text.Split("\r\n");
        if (lines.Length == 0 || !lines[0].StartsWith("HTTP/1.1 200", StringComparison.Ordinal))
        {
            return false;
        }

        foreach (var line in lines)
        {
            // colon <= 0 skips the status line, blank lines and lines starting with a colon.
            var colon = line.IndexOf(':');
            if (colon <= 0 || !line[..colon].Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = line[(colon + 1)..].Trim();
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && PointsAt(uri, from))
            {
                location = uri;
                return true;
            }

            // The first LOCATION header decides; a bad value is not replaced by a later one.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Requires plain http, no user info, and a host parsing as an IP literal equal to router; host
    /// names never pass. Brackets are trimmed so IPv6 literals compare; router must already be
    /// normalized.
    /// </summary>
    private static bool PointsAt(Uri uri, IPAddress router) =>
        uri.Scheme == Uri.UriSchemeHttp &&
        string.IsNullOrEmpty(uri.UserInfo) &&
        IPAddress.TryParse(uri.Host.Trim('[', ']'), out var host) &&
        Normalize(host).Equals(router);

    /// <summary>
    /// Fetches the description and returns the control endpoint of the most preferred WAN
    /// connection service, or null.
    /// </summary>
    private async Task<Gateway?> DescribeAsync(Uri location, IPAddress responder, CancellationToken ct)
    {
        responder = Normalize(responder);
        // The checks repeat discovery's because MapAtAsync can also be called directly with any
        // location and responder.
        if (!_isAcceptableGateway(responder) || !PointsAt(location, responder))
        {
            return null;
        }

        // Network, size and XML errors propagate to MapAtAsync, which reports them and returns
        // null.
        var document = ParseXml(await GetLimitedAsync(location, MaxDescriptionBytes, ct).ConfigureAwait(false));
        var baseUri = location;
        // A URLBase replaces the description URL as base for relative control URLs; it is not
        // checked itself, but each resolved control URL is.
        var urlBase = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value.Trim();
        if (!string.IsNullOrEmpty(urlBase) && Uri.TryCreate(urlBase, UriKind.Absolute, out var overridden))
        {
            baseUri = overridden;
        }

        foreach (var type in ServiceTypes)
        {
            foreach (var service in document.Descendants().Where(e => e.Name.LocalName == "service"))
            {
                var serviceType = service.Elements().FirstOrDefault(e => e.Name.LocalName == "serviceType")?.Value.Trim();
                var controlUrl = service.Elements().FirstOrDefault(e => e.Name.LocalName == "controlURL")?.Value.Trim();
                if (serviceType != type || string.IsNullOrEmpty(controlUrl))
                {
                    continue;
                }

                // An absolute controlUrl ignores the base entirely, which is why the resolved
                // result is checked against the responder.
                if (!Uri.TryCreate(baseUri, controlUrl, out var absolute) || !PointsAt(absolute, responder))
                {
                    Diagnostic?.Invoke("UPnP: yönlendiricinin denetim adresi başka bir sunucuyu gösteriyor, kullanılmadı");
                    // The first service of the preferred type decides; a bad control URL rejects
                    // the whole device rather than trying another service.
                    return null;
                }

                return new Gateway(responder, absolute, type);
            }
        }

        Diagnostic?.Invoke("UPnP: yönlendirici port yönlendirme hizmeti sunmuyor");
        return null;
    }

    /// <summary>
    /// Posts one SOAP action and returns the children of the &lt;action&gt;Response element by
    /// local name; a non-success status becomes UpnpException carrying the UPnP errorCode.
    /// </summary>
    private async Task<Dictionary<string, string>> SoapAsync(
        Gateway gateway, string action, (string Name, string Value)[] arguments, CancellationToken ct)
    {
        var body = new StringBuilder();
        body.Append("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" ")
            .Append("s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>")
            .Append("<u:").Append(action).Append(" xmlns:u=\"").Append(SecurityElement.Escape(gateway.ServiceType)).Append("\">");
        foreach (var (name, value) in arguments)
        {
            body.Append('<').Append(name).Append('>').Append(SecurityElement.Escape(value)).Append("</").Append(name).Append('>');
        }

        body.Append("</u:").Append(action).Append("></s:Body></s:Envelope>");

        using var request = new HttpRequestMessage(HttpMethod.Post, gateway.ControlUrl)
        {
            Content = new StringContent(body.ToString(), Encoding.UTF8),
        };
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=\"utf-8\"");
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{gateway.ServiceType}#{action}\"");

        // ResponseHeadersRead lets ReadLimitedAsync enforce the 16 KB cap while streaming.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // Parsed before the status check because a UPnP fault arrives as an error status with a
        // SOAP fault body.
        var xml = ParseXml(await ReadLimitedAsync(response.Content, MaxSoapResponseBytes, ct).ConfigureAwait(false));
        if (!response.IsSuccessStatusCode)
        {
            var code = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorCode")?.Value.Trim();
            var description = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == "errorDescription")?.Value.Trim();
            // A missing or non-numeric errorCode becomes 0, which matches neither handled code and
            // counts as a general failure in MapAtAsync.
            var numeric = int.TryParse(code, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
            // Example: code 718 with description ConflictInMappingEntry gives "UPnP hata 718
            // ConflictInMappingEntry"; Trim drops the trailing space when the description is
            // empty.
            throw new UpnpException(numeric, $"UPnP hata {numeric} {Truncate(description)}".Trim());
        }

        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // A reply without the expected element yields an empty dictionary, not an error.
        var element = xml.Descendants().FirstOrDefault(e => e.Name.LocalName == action + "Response");
        if (element is not null)
        {
            foreach (var child in element.Elements())
            {
                result[child.Name.LocalName] = child.Value.Trim();
            }
        }

        return result;
    }

    /// <summary>
    /// Non-2xx descriptions throw HttpRequestException before any body is read.
    /// </summary>
    private async Task<string> GetLimitedAsync(Uri uri, int limit, CancellationToken ct)
    {
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await ReadLimitedAsync(response.Content, limit, ct).ConfigureAwait(false);
    }

    /// <summary>DTD işlemeyen XmlReader: yönlendiricinin gönderdiği DTD/ENTITY varlık patlamasını önler.</summary>
    private static XDocument ParseXml(string xml)
    {
        // An empty or whitespace body gives an empty document instead of an XmlException.
        if (string.IsNullOrWhiteSpace(xml))
        {
            return new XDocument();
        }

        // Comments and processing instructions are dropped from the tree; the 64 K character cap
        // bounds parsing alongside the byte limits.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 64 * 1024,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
        };
        using var reader = XmlReader.Create(new StringReader(xml), settings);
        return XDocument.Load(reader);
    }

    /// <summary>
    /// Checks Content-Length first and the actual bytes second, since the header can be absent or
    /// wrong; more than limit bytes throws InvalidDataException.
    /// </summary>
    private static async Task<string> ReadLimitedAsync(HttpContent content, int limit, CancellationToken ct)
    {
        if (content.Headers.ContentLength > limit)
        {
            throw new InvalidDataException("Yanıt çok büyük");
        }

        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // One spare byte detects overflow: for limit 16384, a 16385-byte body fills the buffer and
        // is rejected, while exactly 16384 passes.
        var buffer = new byte[limit + 1];
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        if (total > limit)
        {
            throw new InvalidDataException("Yanıt çok büyük");
        }

        // Decoded as UTF-8 whatever charset the response declares.
        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>
    /// Connecting a UDP socket sends nothing; it only makes the OS choose the route and local
    /// address toward the gateway.
    /// </summary>
    private static IPAddress LocalAddressFacing(IPAddress gateway)
    {
        using var socket = new Socket(gateway.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        socket.Connect(new IPEndPoint(gateway, 1900));
        return ((IPEndPoint)socket.LocalEndPoint!).Address;
    }

    /// <summary>
    /// Turns an IPv4-mapped IPv6 address into plain IPv4 so comparisons with IPv4 addresses
    /// succeed; others pass unchanged.
    /// </summary>
    private static IPAddress Normalize(IPAddress address) =>
        address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

    /// <summary>
    /// Limits router-supplied fault text to 80 characters; null becomes empty.
    /// </summary>
    private static string Truncate(string? text) =>
        (text ?? "").Length <= 80 ? text ?? "" : text![..80];

    /// <summary>
    /// Failures treated as an unreachable or misbehaving router; OperationCanceledException covers
    /// caller cancellation and HttpClient timeouts alike.
    /// </summary>
    private static bool IsNetworkOrFormat(Exception ex) =>
        ex is HttpRequestException or IOException or SocketException or XmlException or InvalidDataException or TaskCanceledException or OperationCanceledException;

    /// <summary>
    /// Marks the instance disposed, deletes any mapping and stops renewal under the lock, then
    /// disposes the HTTP client; a second call returns before that disposal.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            await UnmapLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }

        // No later MapAtAsync reaches the client because _disposed is already set.
        _http.Dispose();
    }

    /// <summary>
    /// Address is the normalized responder, ControlUrl the checked SOAP endpoint, ServiceType the
    /// matched type used in SOAPAction and the envelope namespace.
    /// </summary>
    private sealed record Gateway(IPAddress Address, Uri ControlUrl, string ServiceType);
}
