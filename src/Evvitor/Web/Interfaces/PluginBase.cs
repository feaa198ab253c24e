/*
 * Base class for plug-ins that hooks them into the web application when Install is called. The
 * constructor asks the virtual CreateAreaRegistrationInstance for an area registration. Install
 * then lets the subclass register Web API settings, maps the area's routes, and puts a precompiled
 * view engine for the plug-in's assembly first in the engine list. By default a plug-in has no
 * area, no services and empty default settings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.WebPages;
using RazorGenerator.Mvc;
using Evvitor.Base.Framework;

namespace Evvitor.Web.Interfaces
{
    public abstract class PluginBase : IServicesPlugin, IPlugin, IWebPlugin
    {        
        private readonly AreaRegistration _areaRegistration;

        public PluginBase()
        {
            // A virtual call from the base constructor runs the subclass override before the
            // subclass constructor body, so the override cannot rely on subclass fields set there.
            _areaRegistration = CreateAreaRegistrationInstance();
        }

        public string Name
        {
            get
            {
                return GetType().Name;
            }
        }

        public virtual IEnumerable<Base.Framework.Services.IService> Services
        {
            get
            {
                return Enumerable.Empty<Base.Framework.Services.IService>();
            }
        }

        public string GetDefaultSettings()
        {
            return string.Empty;
        }

        public void Install()
        {
            var routeTable = RouteTable.Routes;
            var viewEngines = ViewEngines.Engines;
            var http = GlobalConfiguration.Configuration;

            // Register runs only when a Web API configuration is available, and it runs before any
            // area routes are mapped.
            if(http != null)
            {
                Register(http);
            }

            if (_areaRegistration != null)
            {
                var context = new AreaRegistrationContext(_areaRegistration.AreaName, routeTable);
                _areaRegistration.RegisterArea(context);

                var razorEngine = new PrecompiledMvcEngine(GetType().Assembly);
                // Inserting at index 0 lets the plug-in's precompiled views take precedence over
                // engines already registered. The virtual path factory registration lets those
                // compiled pages be found by virtual path.
                viewEngines.Insert(0, razorEngine);
                VirtualPathFactoryManager.RegisterVirtualPathFactory(razorEngine);
            }
        }

        protected virtual AreaRegistration CreateAreaRegistrationInstance()
        {
            return null;
        }

        protected virtual void Register(HttpConfiguration config)
        {
        }
    }
}
