using Evvitor.Base.RegularExpressions;
using Xunit;

namespace Evvitor.Tests
{
    public class RegularExpressionsTests
    {
        // An address has a local part and an at-sign before its domain; a bare host name, or a text that ends in one, is none.
        [Theory]
        [InlineData("info@example.com", true)]
        [InlineData("first.last@mail.example.org", true)]
        [InlineData("example.com", false)]
        [InlineData("see www.example.com", false)]
        public void EmailAddress_MatchesOnlyWholeAddresses(string text, bool expected)
        {
            Assert.Equal(expected, new EmailAddress().IsMatch(text));
        }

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
