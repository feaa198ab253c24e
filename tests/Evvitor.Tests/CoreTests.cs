using System.Collections.Generic;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Xunit;

namespace Evvitor.Tests
{
    public class CoreTests
    {
        // Rich-text attribute values are searched and shown as plain text: markup, scripts and
        // entities go, blocks become lines.
        [Fact]
        public void HtmlToPlainText_KeepsTheTextOfBlocksAndDropsMarkup()
        {
            var text = HtmlUtility.HtmlToPlainText("<p>Order&nbsp;<b>entry</b></p><script>alert(1)</script><ul><li>Check</li></ul>");

            Assert.Equal("Order entry\nCheck", text);
            Assert.Null(HtmlUtility.HtmlToPlainText(null));
        }

        // A file uploaded with a MIME type is stored under the matching extension; parameters of
        // the type are ignored and an unknown type is refused.
        [Fact]
        public void MimeTypes_MapToExtensionsAndBack()
        {
            Assert.Equal(".pdf", MimeTypeUtility.FindExtension("application/pdf; charset=binary"));
            Assert.Null(MimeTypeUtility.FindExtension("application/x-unknown"));
            Assert.Equal("application/pdf", MimeTypeUtility.GetMIMEType("Report.PDF"));
            Assert.Equal("image/png", MimeTypeUtility.GetMIMEType("png"));
        }

        // The corona types of a release cycle are looked up by connection and connected type together.
        [Fact]
        public void CoronaTypes_MatchOnlyTheSamePair()
        {
            var coronas = new HashSet<CxnType> { new CxnType("CT_HAS_NOTE", "OT_NOTE") };

            Assert.Contains(new CxnType("CT_HAS_NOTE", "OT_NOTE"), coronas);
            Assert.DoesNotContain(new CxnType("CT_HAS_NOTE", "OT_TASK"), coronas);
        }
    }
}
