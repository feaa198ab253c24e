using Evvitor.Base.RegularExpressions;
using Xunit;

namespace Evvitor.Tests
{
    public class FakerTests
    {
        // An insert title "debug spawn COUNT [TITLE]" makes the data source fake COUNT elements instead of inserting one.
        [Fact]
        public void DebugSpawnRegex_ReadsCountAndTitle()
        {
            var match = new DebugSpawnRegex().Match("debug spawn 25 101");

            Assert.True(match.Success);
            Assert.Equal("25", match.Groups["COUNT"].Value);
            Assert.Equal("101", match.Groups["TITLE"].Value);
        }

        // Ordinary titles, even ones that mention spawning, must insert one element as typed.
        [Theory]
        [InlineData("Order handling")]
        [InlineData("debug spawn")]
        [InlineData("spawn 5 Orders")]
        [InlineData("debug spawn five")]
        public void DebugSpawnRegex_LeavesOrdinaryTitles(string title)
        {
            Assert.False(new DebugSpawnRegex().IsMatch(title));
        }
    }
}
