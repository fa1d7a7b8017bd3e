using System.Net;
using BelneTor.Core;
using BelneTor.Core.Protocol;

namespace BelneTor.Server.Services;

/// <summary>
/// Checks what devices say about where they listen, and builds the ordered list of direct
/// routes a viewer tries. A public address is only ever the one the server observed.
/// </summary>
public static class PeerCandidates
{
    /// <summary>Null when the advertisement is malformed; otherwise its LAN addresses, other claims dropped.</summary>
    public static DeviceEndpoints? Validate(EndpointAdvertisement? advertisement, IPAddress? observed)
    {
        if (advertisement?.LanAddresses is not { } claimed
            || claimed.Count > SignalingProtocol.MaxLanAddresses
            || advertisement.ListenPort is < 1 or > IPEndPoint.MaxPort
            || advertisement.MappedPublicPort is < 0 or > IPEndPoint.MaxPort)
            return null;

        var lan = new List<IPAddress>();
        foreach (var text in claimed)
        {
            if (!IPAddress.TryParse(text, out var address))
                return null;
            address = NetAddress.Normalize(address);
            if (IsLan(address, observed) && !lan.Contains(address))
                lan.Add(address);
        }
        return new DeviceEndpoints(lan, advertisement.ListenPort, advertisement.MappedPublicPort);
    }

    /// <summary>The version 1 single address and port, with the same checks.</summary>
    public static DeviceEndpoints? ValidateLegacy(string? ip, int port, IPAddress? observed) =>
        Validate(new EndpointAdvertisement
        {
            LanAddresses = string.IsNullOrWhiteSpace(ip) ? [] : [ip],
            ListenPort = port,
        }, observed);

    /// <summary>
    /// On a shared network (both seen from the same address) the host's LAN addresses come
    /// first; then its observed public address on its mapped port, when it has one.
    /// </summary>
    public static List<PeerCandidate> Build(OnlineDevice host, OnlineDevice viewer, out bool sameNetwork)
    {
        sameNetwork = host.ObservedAddress is not null && host.ObservedAddress.Equals(viewer.ObservedAddress);
        var endpoints = host.Endpoints;
        var candidates = new List<PeerCandidate>();
        if (endpoints.ListenPort == 0)
            return candidates;

        if (sameNetwork)
        {
            foreach (var address in endpoints.LanAddresses)
                candidates.Add(new PeerCandidate { Kind = PeerCandidateKind.Lan, Address = address.ToString(), Port = endpoints.ListenPort });
        }

        if (host.ObservedAddress is { } observed && NetworkUtils.IsGlobalUnicast(observed) && endpoints.MappedPublicPort > 0)
            candidates.Add(new PeerCandidate { Kind = PeerCandidateKind.Public, Address = observed.ToString(), Port = endpoints.MappedPublicPort });

        return candidates;
    }

    /// <summary>Private and link-local addresses, or the very address the server sees the device at.</summary>
    private static bool IsLan(IPAddress address, IPAddress? observed) =>
        NetworkUtils.IsPrivateLan(address)
        || address.IsIPv6LinkLocal
        || (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && address.GetAddressBytes() is [169, 254, ..])
        || address.Equals(observed);
}
