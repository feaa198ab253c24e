/*
 * Supplies three external systems, each wrapped in Lazy so it is constructed on first access and
 * then reused for the life of this service.
 */
using Evvitor.Base.Framework.Services.External;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.Services.External
{
    public class DefaultExternalService : IExternalService
    {
        private readonly IReadOnlyCollection<Lazy<IExternalSystem>> _systems;

        public DefaultExternalService()
        {
            _systems = new List<Lazy<IExternalSystem>>
                {
                    new Lazy<IExternalSystem>(() => new ExternalSystem()),
                    new Lazy<IExternalSystem>(() => new ReportPool()),
                    new Lazy<IExternalSystem>(() => new WebJobsService())
                }.AsReadOnly();
        }
        
        public IEnumerable<IExternalSystem> GetExternalSystems()
        {
            // Reading Value builds each system on its first enumeration; later enumerations yield
            // the same instances.
            return _systems.Select(s => s.Value);
        }
    }
}
