/*
 * Wakes machines over the network by sending a Wake-on-LAN magic packet over UDP port 9, either to
 * the limited broadcast address or to a given address. It also lists local adapters whose MAC and
 * IPv4 address can be offered for that. Both send methods parse the MAC with ParseMacAddress and
 * build the 102-byte packet with BuildMagicPacket. They report any failure as false instead of
 * throwing. IsValidMacAddress reuses the same parser.
 */
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;

namespace BelneTor.Core.Services;

/// <summary>
/// Wake-on-LAN service: sends magic packets to wake sleeping desktops.
/// </summary>
public static class WakeOnLanService
{
    /// <summary>Sends a WOL magic packet to the given MAC address on broadcast.</summary>
    public static async Task<bool> SendMagicPacketAsync(string macAddress, CancellationToken ct = default)
    {
        var macBytes = ParseMacAddress(macAddress);
        // An empty array from ParseMacAddress marks an unparseable address, so any length other
        // than six means rejection.
        if (macBytes.Length != 6) return false;

        var packet = BuildMagicPacket(macBytes);

        try
        {
            using var client = new UdpClient();
            client.EnableBroadcast = true;
            var endpoint = new IPEndPoint(IPAddress.Broadcast, 9);
            // WaitAsync stops waiting when ct is cancelled. The resulting
            // OperationCanceledException is caught below and reported as false, like a socket
            // error.
            await client.SendAsync(packet, packet.Length, endpoint).WaitAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Sends a WOL magic packet directly to a specific IP on port 9.</summary>
    public static async Task<bool> SendMagicPacketToSubnetAsync(string macAddress, string subnetBroadcast, CancellationToken ct = default)
    {
        var macBytes = ParseMacAddress(macAddress);
        if (macBytes.Length != 6) return false;

        var packet = BuildMagicPacket(macBytes);

        try
        {
            using var client = new UdpClient();
            client.EnableBroadcast = true;
            // IPAddress.Parse throws on a malformed address, and that exception also lands in the
            // catch and gives false.
            var target = new IPEndPoint(IPAddress.Parse(subnetBroadcast), 9);
            await client.SendAsync(packet, packet.Length, target).WaitAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static byte[] BuildMagicPacket(byte[] mac)
    {
        // The packet is 6 bytes of 0xFF followed by 16 copies of the 6-byte MAC: 6 + 16 × 6 = 102.
        var packet = new byte[102];
        // 6 bytes of 0xFF
        for (int i = 0; i < 6; i++) packet[i] = 0xFF;
        // Repeat MAC 16 times
        for (int i = 0; i < 16; i++)
        {
            // Copy i starts at offset 6 + 6i, so the last copy (i = 15) fills bytes 96–101.
            Buffer.BlockCopy(mac, 0, packet, 6 + i * 6, 6);
        }
        return packet;
    }

    private static byte[] ParseMacAddress(string mac)
    {
        // Separators are removed wherever they occur, so "AA:BB:CC:DD:EE:FF", "AA-BB-CC-DD-EE-FF"
        // and "AABB.CCDD.EEFF" all reduce to the same 12 hex characters.
        var clean = mac.Replace(":", "").Replace("-", "").Replace(".", "").Trim();
        if (clean.Length != 12) return Array.Empty<byte>();

        var bytes = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            // Each two-character pair becomes one byte, and any non-hex pair rejects the whole
            // address.
            if (!byte.TryParse(clean.AsSpan(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                return Array.Empty<byte>();
        }
        return bytes;
    }

    /// <summary>Returns true when the string is a valid 12-hex-char MAC address.</summary>
    public static bool IsValidMacAddress(string mac) => ParseMacAddress(mac).Length == 6;

    /// <summary>Returns a list of local network interface info (MAC + adapter name + IP).</summary>
    public static IReadOnlyList<(string AdapterName, string MacAddress, string Ipv4)> GetLocalNetworkInterfaces()
    {
        var results = new List<(string, string, string)>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            // PhysicalAddress.ToString gives hex without separators, so the empty and all-zero
            // checks skip adapters without a usable MAC.
            var mac = ni.GetPhysicalAddress().ToString();
            if (string.IsNullOrEmpty(mac) || mac == "000000000000") continue;

            // Takes the first six two-character slices and joins them with colons, so
            // "001A2B3C4D5E" becomes "00:1A:2B:3C:4D:5E".
            var macFormatted = string.Join(":", Enumerable.Range(0, 6).Select(i => mac.Substring(i * 2, 2)));
            // Only the first IPv4 unicast address is reported, and an adapter with none shows "—".
            var ip = ni.GetIPProperties().UnicastAddresses
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? "—";
            results.Add((ni.Name, macFormatted, ip));
        }
        return results;
    }
}
