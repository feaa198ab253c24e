/*
 * Immutable holder that pairs an API version with the context and user it applies to.
 */
using System;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Services.ContextService;
using System.Web.Http;

namespace Evvitor.Web.Interfaces
{
    public class RestApiVersion
    {
        public RestApiVersion(Version apiVersion, IContext context, IUser user)
        {
            ApiVersion = apiVersion;
            Context = context;
            User = user;
        }

        public Version ApiVersion { get; }

        public IContext Context { get; }

        public IUser User { get; }
    }
}
