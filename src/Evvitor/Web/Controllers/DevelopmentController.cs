/*
 * Serves development pages of the MVC web application. Several actions just render their views,
 * while others pass the registered menu items, the service configuration or the storage context's
 * method to a view. DiagramExport returns a stored diagram as JSON. The data comes from the
 * current web application's storage context and the service locator, and session state is
 * read-only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Mvc;
using System.Xml.Serialization;
using WebUtilities = Evvitor.Base.WebUtilities;
using Framework = Evvitor.Base.Framework;

namespace Evvitor.Web.Controllers
{
    using System.Web.Security;
    using System.Web.SessionState;

    using Evvitor.Base.Framework;
    using Evvitor.Base.Framework.BusinessObjects;
    using Evvitor.Base.Framework.FrameworkServices;
    using Evvitor.Base.Framework.FrameworkServices.Configuration;
    using Evvitor.Base.Framework.FrameworkServices.Utilities;
    using Evvitor.Base.WebUtilities;
    using Evvitor.Web.Interfaces;
    using Evvitor.Web.Interfaces.Filters;

    using Microsoft.ApplicationInsights;
    using Microsoft.Owin.Security.Cookies;

    using Application = System.Web.HttpApplicationState;

    [SessionState(SessionStateBehavior.ReadOnly)]
    public class DevelopmentController : Controller
    {
        // GET: Development
        public ActionResult Cookie()
        {
            return View();
        }

        [EnsureRouteValue("render", "json", false)]
        public ActionResult DiagramExport(string id, string render)
        {
            // render is lowercased, so "JSON" and "Json" match. Any other render value, an invalid
            // storage context or a null id ends in 404.
            render = render.ToLower();

            var storageContext = WebApplication.Current.StorageContext;
            if (storageContext.IsValid && id != null)
            {
                // The id is used as the diagram's origin key in the current storage.
                IDiagram loadedDiagram = StorageUtility.LoadByOriginKey<IDiagram>(storageContext.Storage, id);

                if (render == "json")
                {
                    // The JSON is UTF-8 encoded and returned as a file with content type
                    // text/json.
                    return File(Encoding.UTF8.GetBytes(SerializationUtility.ToJson(loadedDiagram)), "text/json");
                }
            }

            return HttpNotFound();
        }

        /// <summary>
        /// Adds the method to the list if it is set.
        /// </summary>
        public void GetMethods(List<Base.Framework.Method.IMethod> methods, Base.Framework.Method.IMethod method)
        {
            // A null method is skipped, so Method passes an empty list to its view when the
            // storage context has no method.
            if (method != null)
            {
                methods.Add(method);
            }
        }

        // GET: Development
        public ActionResult Index()
        {
            return View();
        }

        // GET: Development
        public ActionResult MenuItems()
        {
            var menuItems = Base.Framework.FrameworkServices.Services.ServiceLocator.Current.GetAllServices<IMenuItem>();
            return View(menuItems);
        }

        /// <summary>
        /// Displays the method of the current storage context.
        /// </summary>
        public ActionResult Method()
        {
            List<Base.Framework.Method.IMethod> methods = new List<Base.Framework.Method.IMethod>();
            GetMethods(methods, WebApplication.Current.StorageContext.Method);
            return View(methods);
        }

        // GET: Development
        public ActionResult Services()
        {
            var services = Base.Framework.FrameworkServices.Services.ServiceLocator.Current.GetServiceConfiguration();
            return View(services);
        }

        public ActionResult TestClientRes()
        {
            return View();
        }
    }
}
