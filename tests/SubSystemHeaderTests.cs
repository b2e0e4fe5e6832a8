/*
 * Builds a header, checks that it becomes fourteen bytes (seven 16-bit words, low byte first), and
 * checks that parsing them gives the fields back.
 */
using RainbowTcpTunnelSrv;
using Xunit;

namespace RainbowTcpTunnelSrv.Tests
{
    public class SubSystemHeaderTests
    {
        [Fact]
        public void GetBytesWritesSevenWordsLowByteFirstAndFromBytesReadsThemBack()
        {
            var header = new SubSystemHeader { DataLengthBytes = 100, SubSystem = 17, Sender = 24, Req = 3, Target = 0, Par1 = 0x1F90, Par2 = 5 };

            byte[] bytes = header.GetBytes();

            // The first word is 114, the 100 data bytes plus the 14-byte header; Par1 0x1F90 comes
            // out as 0x90, 0x1F.
            Assert.Equal(new byte[] { 114, 0, 17, 0, 24, 0, 3, 0, 0, 0, 0x90, 0x1F, 5, 0 }, bytes);
            var read = SubSystemHeader.FromBytes(bytes);
            Assert.Equal(100, read.DataLengthBytes);
            Assert.Equal(17, read.SubSystem);
            Assert.Equal(24, read.Sender);
            Assert.Equal(3, read.Req);
            Assert.Equal(0x1F90, read.Par1);
            Assert.Equal(5, read.Par2);
            // Thirteen bytes, one short of a header, give null.
            Assert.Null(SubSystemHeader.FromBytes(new byte[13]));
        }
    }
}
