using Evvitor;
using Xunit;

namespace Evvitor.Tests
{
    public class MimeTypeTests
    {
        // A stored icon is served with its own content type only when the file name gave the type.
        [Fact]
        public void GetMIMEType_TellsWhetherTheNameGaveTheType()
        {
            Assert.Equal("application/pdf", MimeTypeUtility.GetMIMEType("report.pdf", out bool known, "image/x-icon"));
            Assert.True(known);

            Assert.Equal("image/x-icon", MimeTypeUtility.GetMIMEType("icon.zzzunknown", out bool unknown, "image/x-icon"));
            Assert.False(unknown);
        }
    }
}
