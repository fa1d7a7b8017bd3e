/*
 * Names the three outcomes a relay reservation error can take.
 */
namespace BelneTor.Server.Relay;

public enum RelayReserveError
{
    /// <summary>
    /// Zero, so a default-initialized value reads as no error.
    /// </summary>
    None,
    Full,
    Conflict,
}
