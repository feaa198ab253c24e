using System.IO;
using System.Web;
using Evvitor.Base.WebUtilities;
using Evvitor.Base.WebUtilities.Security;
using Xunit;

namespace Evvitor.Tests
{
    public class WebUtilitiesTests
    {
        // A request whose route names no storage collection and tenant is served by the system administration application.
        [Fact]
        public void Current_WithoutRoutedStorageCollection_IsSysAdminApplication()
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(new StringWriter()));
            try
            {
                Assert.Same(WebApplication.SysAdminApplication, WebApplication.Current);
                Assert.IsType<SysAdminContext>(WebApplication.Current.StorageContext);
                Assert.Same(WebApplication.SysAdminApplication, WebApplication.GetWebApplication("_SysAdmin", "_ADMIN"));
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        // A role name that is no Role value is refused before any user is loaded.
        [Fact]
        public void IsInRole_NameOfNoRole_IsFalse()
        {
            Assert.False(new EvvitorPrincipal().IsInRole("NoSuchRole"));
        }
    }
}
