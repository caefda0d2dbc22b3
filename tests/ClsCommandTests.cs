/*
 * Checks ClsCommand's framing helpers: the CRC, frame building, big-endian field reads and writes,
 * and reading the length field.
 */
using System.Text;
using DP_GARMERIO;
using Xunit;

namespace DP_BRARAZO.Tests
{
    public class ClsCommandTests
    {
        [Fact]
        public void GetCRC_IsCrc16CcittHighByteFirst()
        {
            // "123456789" gives 0x29B1, the standard CRC-16/CCITT check value, stored high byte
            // first.
            Assert.Equal(new byte[] { 0x29, 0xB1 }, ClsCommand.GetCRC(Encoding.ASCII.GetBytes("123456789"), 0, 9));
        }

        [Fact]
        public void GetSendCommand_BuildsHeaderLengthCommandDataAndCrc()
        {
            // The length field 00 06 counts the command byte, the 3 data bytes and the 2 CRC
            // bytes; the header and length bytes themselves are not counted.
            Assert.Equal(new byte[] { 0xA5, 0x00, 0x06, 0x10, 0x01, 0x02, 0x03, 0xB9, 0x03 },
                ClsCommand.GetSendCommand(0x10, new byte[] { 0x01, 0x02, 0x03 }));
        }

        [Fact]
        public void FrameFields_AreBigEndian()
        {
            byte[] buf = new byte[9];
            ClsCommand.SetUInt16List(new ushort[] { 0x1234, 0xABCD }, ref buf, 1);
            ClsCommand.SetFloatList(new float[] { 1.5f }, ref buf, 5);
            // 1.5f is 0x3FC00000 as an IEEE 754 single and is written high byte first, like the
            // two ushorts before it.
            Assert.Equal(new byte[] { 0x00, 0x12, 0x34, 0xAB, 0xCD, 0x3F, 0xC0, 0x00, 0x00 }, buf);
            Assert.Equal(new ushort[] { 0x1234, 0xABCD }, ClsCommand.GetUInt16List(buf, 1, 2));
            Assert.Equal(new float[] { 1.5f }, ClsCommand.GetFloatList(buf, 5, 1));
            // The same four bytes at offset 1, read as one uint, give 0x1234ABCD.
            Assert.Equal(new uint[] { 0x1234ABCD }, ClsCommand.GetUInt32List(buf, 1, 1));
        }

        [Fact]
        public void GetResponseLength_ReadsLengthFieldOrZeroWhenTooShort()
        {
            Assert.Equal(6, ClsCommand.GetResponseLength(new byte[] { 0xA5, 0x00, 0x06 }));
            // A buffer shorter than header plus the 2-byte length field gives 0.
            Assert.Equal(0, ClsCommand.GetResponseLength(new byte[] { 0xA5, 0x00 }));
        }
    }
}
