/*
 * Request context holding the IContext, Role, IUser and a set of filter names, plus a
 * RequestCanceled event. Filters is a HashSet, so callers can change its contents even though the
 * property is get-only.
 */
using System;
using System.Collections.Generic;

using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public interface IContextToken
    {
        event EventHandler RequestCanceled;

        IContext Context { get; }
        HashSet<string> Filters { get; }
        Role Role { get; }
        IUser User { get; }
    }
}
