/*
 * Pairs an action definition with the proxy it runs against. Both are set once in the constructor
 * and then exposed read-only, and neither argument is checked for null.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class ActionContext
    {
        private readonly ProxyBase _proxy;

        public ActionContext(ActionDefinition actionDefinition, ProxyBase proxy)
        {
            ActionDefinition = actionDefinition;
            _proxy           = proxy;
        }

        public ActionDefinition ActionDefinition { get; }

        public ProxyBase Proxy
        {
            get
            {
                return _proxy;
            }
        }
    }
}
