namespace BelneTor.Server.Relay;

/// <summary>
/// Waiting is the zero value, so an uninitialised state reads as Waiting.
/// </summary>
internal enum PairState
{
    /// <summary>First peer connected, second not yet seen.</summary>
    Waiting,

    Joining,

    Running,
    Stopped,
}
