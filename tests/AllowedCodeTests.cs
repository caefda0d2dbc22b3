/*
 * Checks how AllowedCode.isOK classifies 13-character serial numbers that differ only in
 * characters 5 to 9: 00000, 05300 and 05301 give DP_RGB, 05302 gives TC_4DG, and 05303 gives DENY.
 */
using Xunit;

namespace DP_BRARAZO.Tests
{
    public class AllowedCodeTests
    {
        [Fact]
        public void isOK_ReadsModelCodeFromCharacters5To9()
        {
            Assert.Equal(AllowedCode.TYPE.DP_RGB, AllowedCode.isOK("0001000000123"));
            Assert.Equal(AllowedCode.TYPE.DP_RGB, AllowedCode.isOK("0001053000123"));
            Assert.Equal(AllowedCode.TYPE.DP_RGB, AllowedCode.isOK("0001053010123"));
            Assert.Equal(AllowedCode.TYPE.TC_4DG, AllowedCode.isOK("0001053020123"));
            Assert.Equal(AllowedCode.TYPE.DENY, AllowedCode.isOK("0001053030123"));
        }
    }
}
