using Evvitor.Base.RegularExpressions;
using Xunit;

namespace Evvitor.Tests
{
    public class PropertyRegexTests
    {
        // ClientProcessor replaces each {key} in a theme's CSS with the theme property "Url.<key>",
        // read from the group named PROPERTY.
        [Fact]
        public void PropertyRegex_CapturesTheKeyInBracesAsProperty()
        {
            Assert.Equal("Logo", new PropertyRegex().Match("url({Logo}) no-repeat").Groups["PROPERTY"].Value);
        }
    }
}
