/*
 * Service contract that localizes a named resource for a given context and culture.
 */
using System.Globalization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
namespace Evvitor.Web.Interfaces {
    public interface IResourceService : IService {
        string Localize(IContext context, string name, CultureInfo culture);
    }
}
