/*
 * Command argument carrying no data: its CommandType is ICommandArgs itself and
 * SupportedCommandTypes is freely settable.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public sealed class EntityQuerySupport : ICommandArgs
    {
        public Type CommandType { get { return typeof(ICommandArgs); } }

        public IEnumerable<Type> SupportedCommandTypes { get; set; }
    }
}
