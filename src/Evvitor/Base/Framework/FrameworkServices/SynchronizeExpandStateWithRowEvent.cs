/*
 * Carries a non-null proxy, checked in the constructor and fixed afterwards by the private setter.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public class SynchronizeExpandStateWithRowEvent
    {
        public SynchronizeExpandStateWithRowEvent(ProxyBase proxy)
        {
            if (proxy == null)
            {
                throw new ParameterException("proxy", ".ctor");
            }

            ProxyBase = proxy;
        }
        public ProxyBase ProxyBase { get; private set; }
    }
}
