/*
 * Creates an IWebHost for a virtual directory and a physical directory.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Web
{
    public interface IWebHostProvider
    {
        IWebHost CreateWebHost(string virtualDirectory, string physicalDirectory);
    }
}
