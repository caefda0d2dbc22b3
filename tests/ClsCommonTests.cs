/*
 * Checks the ClsCommon helpers: big-endian reads that advance an offset, bit access, detection of
 * all-0xFF items, the 5-byte date and time format, BCD, text and fill helpers, version strings,
 * range and character checks, and interval waiting.
 */
using System;
using DP_GARMERIO;
using Xunit;

namespace DP_BRARAZO.Tests
{
    public class ClsCommonTests
    {
        [Fact]
        public void toUint16AndToFloat_ReadBigEndianAndAdvanceOffset()
        {
            byte[] data = { 0x12, 0x34, 0x3F, 0xC0, 0x00, 0x00 };
            int offset = 0;
            // Each read moves the offset past what it read: 2 bytes for the ushort, then 4 for the
            // float, ending at 6.
            Assert.Equal(0x1234, ClsCommon.toUint16(data, ref offset));
            Assert.Equal(2, offset);
            Assert.Equal(1.5f, ClsCommon.toFloat(data, ref offset));
            Assert.Equal(6, offset);
        }

        [Fact]
        public void Bits_AreCountedFromTheLowestBit()
        {
            // Bits are numbered from the lowest bit: 0x04 is binary 100, so bit 2 is set and bit 1
            // is clear.
            Assert.True(ClsCommon.GetBit(0x04, 2));
            Assert.False(ClsCommon.GetBit(0x04, 1));
            // The expected 0xF matches bits 4 to 7 of the big-endian value 0x00F0.
            Assert.Equal(0xF, ClsCommon.GetUInt16FromBit(new byte[] { 0x00, 0xF0 }, 0, 4, 4));
        }

        [Fact]
        public void IsNothingItem_IsTrueOnlyForAllFFInsideTheArray()
        {
            Assert.True(ClsCommon.IsNothingItem(new byte[] { 0xFF, 0xFF }));
            Assert.False(ClsCommon.IsNothingItem(new byte[] { 0xFF, 0x00 }));
            // With 1 and 2 as arguments the range runs past the end of the 2-byte array, and the
            // test name says that case gives false.
            Assert.False(ClsCommon.IsNothingItem(new byte[] { 0xFF, 0xFF }, 1, 2));
        }

        [Fact]
        public void ConvertDateTimeTo5Byte_IsReadBackByGetDatetime()
        {
            // The year comes back as 24, so only two digits of the year are kept. Reading the
            // value consumes all 5 bytes.
            byte[] data = ClsCommon.ConvertDateTimeTo5Byte(new DateTime(2024, 12, 31, 23, 59, 58));
            int pos = 0;
            ClsCommon.getDatetime(data, ref pos, out int year, out int month, out int day, out int hour, out int minute, out int second);
            Assert.Equal(new[] { 24, 12, 31, 23, 59, 58 }, new[] { year, month, day, hour, minute, second });
            Assert.Equal(5, pos);
        }

        [Fact]
        public void ByteHelpers_DecodeBcdTextAndFill()
        {
            // 0x20 reads as decimal 20: each hex digit is taken as one decimal digit.
            Assert.Equal(20, ClsCommon.GetHexToInt(0x20));
            // The 0x00 and 0xFF bytes after "AB" are expected to be dropped from the string.
            Assert.Equal("AB", ClsCommon.GetTrimString(new byte[] { 0x41, 0x42, 0x00, 0xFF }, 0, 4));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF }, ClsCommon.FillByte(0xFF, 3));
        }

        [Fact]
        public void GetCalibCurveVer_FromBytesUshortAndString()
        {
            // The four nibbles 0, 1, 2, 3 give "1.2.3". The string "291" is 0x123 in decimal and
            // gives the same result; an empty string gives "0.0.0".
            Assert.Equal("1.2.3", ClsCommon.GetCalibCurveVer(new byte[] { 0x01, 0x23 }));
            Assert.Equal("1.2.3", ClsCommon.GetCalibCurveVer((ushort)0x0123));
            Assert.Equal("1.2.3", ClsCommon.GetCalibCurveVer("291"));
            Assert.Equal("0.0.0", ClsCommon.GetCalibCurveVer(""));
        }

        [Fact]
        public void isValidValue_ChecksNumberAndRange()
        {
            // The range is inclusive: 10 passes with a maximum of 10, while 11, non-numbers and
            // empty strings fail.
            Assert.True(ClsCommon.isValidValue("10", 1, 10));
            Assert.False(ClsCommon.isValidValue("11", 1, 10));
            Assert.False(ClsCommon.isValidValue("abc", 1, 10));
            Assert.False(ClsCommon.isValidValue("", 1, 10));
            // The byte overload keeps the same rules with 0 to 100.
            Assert.True(ClsCommon.isValidValue("100", (byte)0, (byte)100));
            Assert.False(ClsCommon.isValidValue("101", (byte)0, (byte)100));
            Assert.False(ClsCommon.isValidValue("x", (byte)0, (byte)100));
            Assert.False(ClsCommon.isValidValue("", (byte)0, (byte)100));
        }

        [Fact]
        public void isNumAlpha_AcceptsSymbolsOnlyWhenAsked()
        {
            Assert.True(ClsCommon.isNumAlpha("abcXYZ019"));
            Assert.False(ClsCommon.isNumAlpha("ab-01"));
            // Passing true also accepts '-', but a space is still rejected.
            Assert.True(ClsCommon.isNumAlpha("ab-01", true));
            Assert.False(ClsCommon.isNumAlpha("ab 01", true));
        }

        [Fact]
        public void isHankaku_IsTrueOnlyForHalfWidth()
        {
            Assert.True(ClsCommon.isHankaku("ABC123"));
            // Half-width katakana counts as hankaku; full-width letters and kanji do not.
            Assert.True(ClsCommon.isHankaku("ｱｲｳ"));
            Assert.False(ClsCommon.isHankaku("ＡＢＣ"));
            Assert.False(ClsCommon.isHankaku("漢字"));
        }

        [Fact]
        public void WaitInterval_WaitsUntilTheIntervalAfterStart()
        {
            DateTime start = DateTime.Now;
            ClsCommon.WaitInterval(200, start);
            // Measured from start, at least 200 ms must have passed when WaitInterval returns.
            Assert.True(ClsCommon.GetElapsedTime(start) >= 200);
            // 既に過ぎていれば待たずに戻る（負の時間でSleepしない）
            ClsCommon.WaitInterval(200, DateTime.Now.AddSeconds(-1));
        }
    }
}
