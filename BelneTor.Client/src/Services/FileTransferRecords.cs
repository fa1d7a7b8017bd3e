/*
 * Immutable value-equality records holding file transfer details: connection, identifiers, name,
 * size, chunk count.
 */
using BelneTor.Network;

namespace BelneTor.Client.Services;

public sealed record IncomingFileOffer(StreamConnection Connection, string TransferId, string FileName, long FileSize, int TotalChunks);

public sealed record OutgoingFileTicket(string LocalKey, string FileName, long FileSize);
