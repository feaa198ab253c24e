/*
 * Pairs a Guid instance id with a sequence of RoleFilter values.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
    public interface IRoleFilters
    {
        Guid InstanceId { get; }
        IEnumerable<RoleFilter> RoleFilters { get; }
    }
}
