// Stands in for the AppBuilder of Microsoft.Owin (Owin.Builder): records middleware and branches (see IAppBuilder).
using System;
using System.Collections.Generic;
using Microsoft.Owin;

namespace Owin
{
    public class AppBuilder : IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        public IList<object> Middleware { get; } = new List<object>();

        public IList<KeyValuePair<Func<IOwinContext, bool>, IAppBuilder>> Branches { get; } = new List<KeyValuePair<Func<IOwinContext, bool>, IAppBuilder>>();

        public IAppBuilder New() => new AppBuilder();
    }
}
