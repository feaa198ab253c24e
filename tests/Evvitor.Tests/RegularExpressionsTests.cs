using Evvitor.Base.RegularExpressions;
using Xunit;

namespace Evvitor.Tests
{
    public class RegularExpressionsTests
    {
        // SimplePlugin and the automation tasks take a setting named LCID_<number> as the culture-specific one.
        [Theory]
        [InlineData("LCID_1031", true)]
        [InlineData("lcid_1033", true)]
        [InlineData("LCID_12", false)]
        [InlineData("LCID_1031_x", false)]
        public void LcidRegex_MatchesCultureSpecificSettingNames(string name, bool expected)
        {
            Assert.Equal(expected, new LcidRegex().IsMatch(name));
        }
    }
}
