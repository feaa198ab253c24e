/*
 * Service contract that exposes an MVC area, controller and action name as strings.
 */
using Evvitor.Base.Framework.Services;
namespace Evvitor.Web.Interfaces {
    public interface IUserInformationService : IService {
        string Action { get; }
        string Area { get; }
        string Controller { get; }
    }
}
