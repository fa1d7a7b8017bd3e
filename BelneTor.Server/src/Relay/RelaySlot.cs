namespace BelneTor.Server.Relay;

/// <summary>One side's reserved seat in a relay pair, from <see cref="RelayBroker.TryReserve" /> to its run.</summary>
public sealed class RelaySlot
{
    internal RelaySlot(RelayPair pair, RelaySide side, bool isFirst)
    {
        Pair = pair;
        Side = side;
        IsFirst = isFirst;
    }

    internal RelayPair Pair { get; }
    internal RelaySide Side { get; }
    /// <summary>The side that opened the pair and waits for its peer.</summary>
    internal bool IsFirst { get; }
}
