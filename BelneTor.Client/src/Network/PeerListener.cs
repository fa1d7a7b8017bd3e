using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace BelneTor.Network;

/// <summary>The host answered with a certificate other than the pinned one.</summary>
public sealed class PeerCertificateMismatchException()
    : AuthenticationException("Karşı tarafın sertifikası beklenen parmak iziyle uyuşmuyor");

/// <summary>
/// The host's TLS listener for the peer link. Its self-signed certificate is made per run; the
/// SHA-256 of the certificate (DER) is what the host hands out through signaling as the pin.
/// </summary>
public sealed class PeerListener : IDisposable
{
    private const string TargetName = "belnetor-peer";
    private readonly X509Certificate2 _certificate;
    private TcpListener? _listener;

    public PeerListener()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + TargetName, key, HashAlgorithmName.SHA256);
        using var ephemeral = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        // A PFX round trip gives a key that SChannel can use as well as OpenSSL.
        _certificate = X509CertificateLoader.LoadPkcs12(ephemeral.Export(X509ContentType.Pfx), null);
        CertificateSha256 = SHA256.HashData(_certificate.RawData);
    }

    /// <summary>0 until the listener is bound.</summary>
    public int Port { get; private set; }
    public byte[]? CertificateSha256 { get; }

    /// <summary>Listens on every interface; port 0 lets the system choose.</summary>
    public void Start(int port)
    {
        var listener = TcpListener.Create(port);
        listener.Start();
        _listener = listener;
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    internal async Task<Socket> AcceptSocketAsync()
    {
        var listener = _listener ?? throw new InvalidOperationException("Dinleyici başlatılmadı");
        return await listener.AcceptSocketAsync().ConfigureAwait(false);
    }

    /// <summary>TLS as the server over an accepted socket or the relay stream; the stream is disposed on failure.</summary>
    internal async Task<StreamConnection> AuthenticateAsync(Stream stream, bool isRelayed, CancellationToken ct)
    {
        var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                ClientCertificateRequired = false,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            }, ct).ConfigureAwait(false);
            return new StreamConnection(ssl, isRelayed);
        }
        catch
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Dials a host directly and checks its certificate against the pin.</summary>
    public static async Task<StreamConnection> ConnectAsync(string host, int port, byte[] pinSha256,
        CancellationToken ct = default)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(host, port, ct).ConfigureAwait(false);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
        return await ConnectOverCoreAsync(new NetworkStream(socket, ownsSocket: true), pinSha256, false, ct)
            .ConfigureAwait(false);
    }

    /// <summary>TLS as the client over an open stream (the relay leg); owns the stream.</summary>
    public static Task<StreamConnection> ConnectOverAsync(Stream stream, byte[] pinSha256, CancellationToken ct) =>
        ConnectOverCoreAsync(stream, pinSha256, true, ct);

    private static async Task<StreamConnection> ConnectOverCoreAsync(Stream stream, byte[] pinSha256,
        bool isRelayed, CancellationToken ct)
    {
        var mismatch = false;
        var ssl = new SslStream(stream, leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = TargetName,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                {
                    // Only the pin counts: the certificate is self-signed by design.
                    var ok = certificate is not null && pinSha256.Length == SHA256.HashSizeInBytes &&
                             CryptographicOperations.FixedTimeEquals(SHA256.HashData(certificate.GetRawCertData()), pinSha256);
                    mismatch = !ok;
                    return ok;
                }
            }, ct).ConfigureAwait(false);
            return new StreamConnection(ssl, isRelayed);
        }
        catch (AuthenticationException) when (mismatch)
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw new PeerCertificateMismatchException();
        }
        catch
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public void Dispose()
    {
        _listener?.Stop();
        _listener?.Dispose();
        _certificate.Dispose();
    }
}
