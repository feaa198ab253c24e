// Stands in for IAppBuilder of the Owin package (not served; Microsoft.Owin fails to restore without it): the OWIN
// pipeline builder that AuthConfig.RegisterAuth configures. Plain stand-in: no OWIN host runs here, so the
// builder records the middleware options and the branches (MapWhen) that the code sets up.
using System;
using System.Collections.Generic;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IList<object> Middleware { get; }

        IList<KeyValuePair<Func<IOwinContext, bool>, IAppBuilder>> Branches { get; }

        IAppBuilder New();
    }
}
