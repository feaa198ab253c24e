/*
 * Service contract that produces CSS text from a storage context and legacy properties.
 */
using Evvitor.Base.Framework.Services;
using Evvitor.Base.WebUtilities;
namespace Evvitor.Web.Interfaces {
    public interface ICssGenerator : IService {
        string GetCss(StorageContext context, LegacyProperties properties);
    }
}
