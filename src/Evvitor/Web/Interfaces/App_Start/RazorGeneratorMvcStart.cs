/*
 * Registers a view engine built from views precompiled into this assembly. Inserting it at index 0
 * makes MVC try it before any other registered engine.
 */
using System.Web.Mvc;
using System.Web.WebPages;
using RazorGenerator.Mvc;

namespace Evvitor.Web.Interfaces.App_Start {
    public static class RazorGeneratorMvcStart {
        public static void Start() {
            var engine = new PrecompiledMvcEngine(typeof(RazorGeneratorMvcStart).Assembly);
            ViewEngines.Engines.Insert(0, engine);
            // StartPage lookups are done by WebPages
            VirtualPathFactoryManager.RegisterVirtualPathFactory(engine);
        }
    }
}
