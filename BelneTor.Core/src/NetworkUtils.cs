using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BelneTor.Core;

/// <summary>Address classification and this machine's LAN addresses.</summary>
public static class NetworkUtils
{
    /// <summary>The first LAN address of an interface that is up, or the loopback text when there is none.</summary>
    public static string GetLocalIpAddress() =>
        GetLanAddresses().FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString()
        ?? IPAddress.Loopback.ToString();

    /// <summary>Unicast addresses of interfaces that are up, loopback and link-local left out.</summary>
    public static IReadOnlyList<IPAddress> GetLanAddresses()
    {
        var list = new List<IPAddress>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var info in nic.GetIPProperties().UnicastAddresses)
                {
                    var address = info.Address;
                    if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || IsLinkLocalV4(address))
                        continue;
                    list.Add(address);
                }
            }
        }
        catch (NetworkInformationException)
        {
        }
        return list;
    }

    /// <summary>RFC 1918 IPv4 ranges and IPv6 unique-local addresses.</summary>
    public static bool IsPrivateLan(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            return b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168);
        }
        return address.AddressFamily == AddressFamily.InterNetworkV6 && (address.GetAddressBytes()[0] & 0xFE) == 0xFC;
    }

    /// <summary>An address that routes on the public internet: not private, loopback, link-local, shared (CGNAT), multicast or reserved.</summary>
    public static bool IsGlobalUnicast(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || IsPrivateLan(address)) return false;
        var b = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return b[0] != 0
                && !(b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                && !IsLinkLocalV4(address)
                && b[0] < 224;
        }
        if (address.AddressFamily != AddressFamily.InterNetworkV6) return false;
        // 2000::/3 is the global unicast range.
        return (b[0] & 0xE0) == 0x20;
    }

    private static bool IsLinkLocalV4(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = address.GetAddressBytes();
        return b[0] == 169 && b[1] == 254;
    }
}
