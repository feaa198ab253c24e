/*
 * Registers each service from a supplied factory in ServiceLocator.Current under the generic type
 * on the first Register call; later calls do nothing.
 */
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Web.Interfaces
{
    public class ServiceRegistrarService<ServiceType> : IServiceRegistrarService<ServiceType>
        where ServiceType: IServiceRegistrarServiceType
    {
        public ServiceRegistrarService(Func<IEnumerable<ServiceType>> getServicesMethod)
        {
            _getServicesMethod = getServicesMethod;
        }

        public int Sequence => 100;

        public string ServiceName => "Service Registrar Service (Services registered at first use!)";

        public IEnumerable<ServiceType> Services
        {
            get
            {
                if(_getServicesMethod!= null)
                {
                    // The factory runs on every read, so each access may yield new instances.
                    return _getServicesMethod();
                }

                return Enumerable.Empty<ServiceType>();
            }
        }

        public void Register()
        {
            if (!_isRegistered)
            {
                foreach (var service in this.Services)
                {
                    ServiceLocator.Current.RegisterInstance(typeof(ServiceType), service);
                }

                // Set only after the loop, so a throwing registration leaves it false and a later
                // call retries from the first service.
                _isRegistered = true;
            }
        }

        private Func<IEnumerable<ServiceType>>  _getServicesMethod;
        private bool _isRegistered;
    }
}
