using Xunit;

namespace Tests.Net
{
    /// <summary>The lobby's wire format: what NetProtocol.Writer writes its Reader reads back, and a message cut
    /// short turns the reader's Ok false rather than throwing.</summary>
    public class NetProtocolTests
    {
        [Fact]
        public void WhatTheWriterWritesTheReaderReadsBack()
        {
            byte[] message = new NetProtocol.Writer(NetProtocol.Msg.Hello).U8(200).U16(0xBEEF).U32(0xDEADBEEF)
                .U64(0x0123456789ABCDEF).F32(-1.5f).Str("Kerensky ÿ").Blob(new byte[] { 1, 2, 3, 4 }, 3)
                .Keys(new[] { "TIMBER WOLF", "MAD DOG" }).Bytes(new byte[] { 9 }).ToArray();
            Assert.Equal((byte)NetProtocol.Msg.Hello, message[0]);
            Assert.Equal(new byte[] { 0xEF, 0xBE }, message[2..4]);   // little end first
            var reader = new NetProtocol.Reader(message, 1, message.Length);
            Assert.Equal(200, reader.U8());
            Assert.Equal(0xBEEF, reader.U16());
            Assert.Equal(0xDEADBEEF, reader.U32());
            Assert.Equal(0x0123456789ABCDEFUL, reader.U64());
            Assert.Equal(-1.5f, reader.F32());
            Assert.Equal("Kerensky ÿ", reader.Str());
            Assert.Equal(new byte[] { 1, 2, 3 }, reader.Blob());
            Assert.True(reader.Keys().SetEquals(new[] { "MAD DOG", "TIMBER WOLF" }));
            Assert.Equal(9, reader.U8());
            Assert.True(reader.Ok);
        }

        [Fact]
        public void AShortMessageTurnsTheReaderFalseAndReadsNothingMore()
        {
            byte[] message = new NetProtocol.Writer(NetProtocol.PeerMsg.Chat).Str("ALPHA").Str("hello").ToArray();
            var cut = new NetProtocol.Reader(message, 1, message.Length - 2);
            Assert.Equal("ALPHA", cut.Str());
            Assert.Equal("", cut.Str());
            Assert.False(cut.Ok);
            Assert.Equal(0u, cut.U32());

            // A blob's length prefix past the end, and the prefix's own ceiling on the writer's side.
            var lying = new NetProtocol.Reader(new byte[] { 0xFF, 0x00, 1, 2 }, 0, 4);
            Assert.Empty(lying.Blob());
            Assert.False(lying.Ok);
            byte[] big = new NetProtocol.Writer().Blob(new byte[70000], 70000).ToArray();
            Assert.Equal(2 + ushort.MaxValue, big.Length);
        }

        [Fact]
        public void OutOfRangeValuesComeBackAsTheDefaults()
        {
            Assert.Equal(NetProtocol.TeamA, NetProtocol.CheckTeam(7));
            Assert.Equal(NetProtocol.MaxTonnage, NetProtocol.CheckTonnage(20));
            Assert.Equal(65, NetProtocol.CheckTonnage(65));
            Assert.Equal(0, NetProtocol.CheckRegion(NetProtocol.RegionNames.Length));
            Assert.Equal(SoccerField.DefaultMinutes, SoccerField.CheckMinutes(0));
            Assert.Equal(SoccerField.MaxMinutes, SoccerField.CheckMinutes(SoccerField.MaxMinutes));
        }
    }
}
