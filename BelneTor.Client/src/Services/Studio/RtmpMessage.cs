using System;

namespace BelneTor.Client.Services.Studio;

// ----------------------------------------------------------------------
// RTMP chunk stream (wire level). RTMP 1.0 §5.2-5.3.
//
// RTMP type ids: 1 set chunk size, 3 ack, 4 user control (ping), 5 window ack
// size, 6 set peer bandwidth, 17 AMF3 command, 18 AMF0 data, 20 AMF0 command,
// 15/16 AMF3 data.
// ----------------------------------------------------------------------
/// <summary>One complete, reassembled RTMP chunk-stream message.</summary>
internal sealed record RtmpMessage(int ChunkStreamId, uint Timestamp, byte Type, uint StreamId, byte[] Payload);
