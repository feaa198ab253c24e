using System.Web.Mvc;
using Evvitor.Base.Framework.Services;
namespace Evvitor.Web.Interfaces {
    /// <summary>
    /// A registered MVC filter that FilterConfig adds to the global filters in registration order.
    /// </summary>
    public interface IFilterService : IService, IActionFilter, IResultFilter {
    }
}
