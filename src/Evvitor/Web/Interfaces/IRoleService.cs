/*
 * Service contract that hands out an ASP.NET RoleProvider instance.
 */
using System.Web.Security;
using Evvitor.Base.Framework.Services;
namespace Evvitor.Web.Interfaces {
    public interface IRoleService : IService {
        RoleProvider GetInstance();
    }
}
