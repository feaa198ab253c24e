using System.Collections.Generic;
using Evvitor.Base.Framework.Services;
namespace Evvitor.Web.Interfaces {
    public interface IServiceRegistrarService<ServiceType> : IService
        where ServiceType : IServiceRegistrarServiceType {
        /// <summary>
        /// The services that Register puts into the service locator.
        /// </summary>
        IEnumerable<ServiceType> Services { get; }
        void Register();
    }
}
