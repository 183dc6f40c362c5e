/*
 * Checks DynalitePacket's pure helpers: building set-level frames, mapping levels and fades to
 * bytes, parsing hex text and validating frames.
 */
using SOLNOTEC.Device.Dynalite;
using Xunit;

namespace Tests
{
	public class PacketTests
	{
		[Fact]
		public void setLevelBuildsTheFrameOfBothBanks()
		{
			// Channels 1 and 6 differ in the fourth byte, 80 against 81, and channel(0x81, 0) maps
			// back to 6.
			Assert.Equal("1c 03 01 80 ff 32 ff 30", DynalitePacket.hex(DynalitePacket.setLevel(3, 1, 255, 1000)));
			Assert.Equal("1c 03 ff 81 00 00 ff 62", DynalitePacket.hex(DynalitePacket.setLevel(3, 6, 0, 0)));
			Assert.True(DynalitePacket.isValid(DynalitePacket.setLevel(3, 6, 0, 0)));
			Assert.Equal(6, DynalitePacket.channel(0x81, 0));
		}
		[Fact]
		public void levelsAndFadesMapBothWays()
		{
			// Levels run inverted: level 0 is byte 255 and level 255 is byte 1, and level maps
			// back the same way; fadeUnits gives 1 for 10 and 255 for 60000.
			Assert.Equal(255, DynalitePacket.levelByte(0));
			Assert.Equal(1, DynalitePacket.levelByte(255));
			Assert.Equal(0, DynalitePacket.level(255));
			Assert.Equal(255, DynalitePacket.level(1));
			Assert.Equal(1, DynalitePacket.fadeUnits(10));
			Assert.Equal(255, DynalitePacket.fadeUnits(60000));
		}
		[Fact]
		public void badTextAndFramesAreRefused()
		{
			// An odd number of hex digits gives null, and uppercase digits parse.
			Assert.Null(DynalitePacket.bytes("1c 0"));
			Assert.Equal(new byte[] { 0x1c, 0xab }, DynalitePacket.bytes("1c AB"));
			byte[] frame = DynalitePacket.setLevel(3, 1, 255, 1000);
			// Changing only the last byte must make the frame invalid.
			frame[7]++;
			Assert.False(DynalitePacket.isValid(frame));
		}
	}
}
