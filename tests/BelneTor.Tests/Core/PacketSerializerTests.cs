using BelneTor.Core.Protocol;
using Xunit;

namespace BelneTor.Tests.Core;

public class PacketSerializerTests
{
    [Fact]
    public void Frame_round_trips_and_header_names_type_and_length()
    {
        var packet = PacketSerializer.Serialize(MessageType.ChatMessage, new string('x', 297));

        var (type, length) = PacketSerializer.ReadHeader(packet);
        Assert.Equal(MessageType.ChatMessage, type);
        Assert.Equal(300, length);
        Assert.Equal(new byte[] { 0x2C, 0x01, 0x00, 0x00 }, packet[1..5]);
        Assert.Equal(new string('x', 297), PacketSerializer.Deserialize<string>(packet[PacketSerializer.HeaderSize..]));
    }

    [Fact]
    public void Header_length_is_bounded_to_16_MiB()
    {
        static byte[] Header(int length) => [(byte)MessageType.ChatMessage, .. BitConverter.GetBytes(length)];

        Assert.Equal(PacketSerializer.AbsoluteMaxPayloadBytes, PacketSerializer.ReadHeader(Header(16 * 1024 * 1024)).PayloadLength);
        Assert.Throws<InvalidOperationException>(() => PacketSerializer.ReadHeader(Header(16 * 1024 * 1024 + 1)));
        Assert.Throws<InvalidOperationException>(() => PacketSerializer.ReadHeader(Header(-1)));
        Assert.Throws<ArgumentException>(() => PacketSerializer.ReadHeader(new byte[4]));
    }
}
