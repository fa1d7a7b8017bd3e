using System.Net;
using System.Net.Sockets;

namespace BelneTor.Server.Services;

/// <summary>How the server keys, compares and logs client addresses.</summary>
public static class NetAddress
{
    /// <summary>IPv4-mapped IPv6 becomes plain IPv4, and an IPv6 scope id is dropped.</summary>
    public static IPAddress Normalize(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            return address.MapToIPv4();
        if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0)
            return new IPAddress(address.GetAddressBytes());
        return address;
    }

    /// <summary>Rate-limit key of a source: the IPv4 address, or the IPv6 /64 a single host usually holds.</summary>
    public static string PartitionKey(IPAddress? address)
    {
        if (address is null)
            return "unknown";
        address = Normalize(address);
        if (address.AddressFamily != AddressFamily.InterNetworkV6)
            return address.ToString();
        var bytes = address.GetAddressBytes();
        Array.Clear(bytes, 8, 8);
        return new IPAddress(bytes) + "/64";
    }

    /// <summary>The address with its host part hidden, for log lines: IPv4 /24, IPv6 /48.</summary>
    public static string Mask(IPAddress? address)
    {
        if (address is null)
            return "-";
        address = Normalize(address);
        var bytes = address.GetAddressBytes();
        if (address.AddressFamily != AddressFamily.InterNetworkV6)
        {
            bytes[^1] = 0;
            return new IPAddress(bytes) + "/24";
        }
        Array.Clear(bytes, 6, 10);
        return new IPAddress(bytes) + "/48";
    }
}
