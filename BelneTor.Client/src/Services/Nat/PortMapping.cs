using System.Net;

namespace BelneTor.Client.Services.Nat;

/// <summary>A TCP port the gateway forwards to this device's listener.</summary>
public sealed record PortMapping(IPAddress ExternalAddress, int ExternalPort, int InternalPort);

/// <summary>A SOAP fault from the gateway, with its UPnP error code.</summary>
public sealed class UpnpException(int errorCode, string message) : Exception(message)
{
    public int ErrorCode { get; } = errorCode;
}
