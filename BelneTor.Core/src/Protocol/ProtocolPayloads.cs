/*
 * Constants that both ends of a connection must agree on. They cover the signalling hub path and
 * its method and event names, the registration error codes, and the relay WebSocket's path,
 * subprotocol, authorization scheme, token size and close codes.
 */
namespace BelneTor.Core.Protocol;

public static class SignalingProtocol
{
    public const int Version = 2;
    public const int DeviceSecretSize = 32;
    public const int MaxLanAddresses = 8;

    /// <summary>Where the server maps the signalling hub, under the server's base URL.</summary>
    public const string HubPath = "/hub";

    public const string RegisterDeviceMethod = "RegisterDevice";
    public const string PublishEndpointsMethod = "PublishEndpoints";
    public const string PeerRouteEvent = "PeerRoute";
    public const string RelayTicketEvent = "RelayTicket";
    public const string SupersededEvent = "Superseded";
}

public static class RegistrationErrors
    {
        public const string InvalidRequest = "invalid_request";
        public const string LegacyRegistrationDisabled = "legacy_registration_disabled";
        public const string RateLimited = "rate_limited";
        public const string RegistryFull = "registry_full";
    }

public static class RelayProtocol
{
    public const string Path = "/relay";
    public const string SubProtocol = "belnetor-relay.v1";
    public const string AuthorizationScheme = "Bearer";
    public const int TokenSize = 32;
    public const string PairedMessage = "paired";

    /// <summary>
    /// These close codes sit in the 4000-4999 range that the WebSocket standard reserves for
    /// private application use, so they cannot clash with the standard codes.
    /// </summary>
    public const int ClosePeerTimeout = 4002;
    public const int CloseIdleTimeout = 4003;
    public const int CloseSessionEnded = 4004;
    public const int CloseRelayFull = 4005;
}

/// <summary>
/// Values start at 1, so a zero byte names no role.
/// </summary>
public enum RelayRole : byte
{
    Host = 1,
    Viewer = 2
}
