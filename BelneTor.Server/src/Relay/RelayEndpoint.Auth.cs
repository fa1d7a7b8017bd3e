using BelneTor.Core.Protocol;
using Microsoft.Extensions.Primitives;

namespace BelneTor.Server.Relay;

public sealed partial class RelayEndpoint
{
    /// <summary>
    /// Exactly one Authorization value, "Bearer " and the token in standard base64, which must
    /// decode to exactly the destination's length.
    /// </summary>
    private static bool TryReadToken(StringValues authorization, Span<byte> destination)
    {
        if (authorization.Count != 1 || authorization[0] is not { } value)
            return false;
        var scheme = RelayProtocol.AuthorizationScheme;
        if (value.Length <= scheme.Length || value[scheme.Length] != ' '
            || !value.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
            return false;
        return Convert.TryFromBase64Chars(value.AsSpan(scheme.Length + 1).Trim(), destination, out var written)
            && written == destination.Length;
    }
}
