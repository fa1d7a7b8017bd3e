using BelneTor.Core.Protocol;
using Xunit;

namespace BelneTor.Tests;

public class PacketSerializerTests
{
    [Fact]
    public void Frame_round_trips_and_header_names_type_and_length()
    {
        var packet = PacketSerializer.Serialize(MessageType.ChatMessage, new string('x', 297));

        var (type, length) = PacketSerializer.ReadHeader(packet);
        Assert.Equal(MessageType.ChatMessage, type);
        Assert.Equal(packet.Length - PacketSerializer.HeaderSize, length);
        Assert.Equal(new string('x', 297), PacketSerializer.Deserialize<string>(packet[PacketSerializer.HeaderSize..]));
    }
}
