/*
 * Argument object for a reference-count command: it carries the referenced entity, a direction,
 * filters by type name and storable type, and a settable Count.
 */
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public class GetReferenceCount : IGetReferenceCountArgs
    {
        /// <summary>
        /// Reports IGetReferenceCountArgs as the command type.
        /// </summary>
        Type ICommandArgs.CommandType
        {
            get
            {
                return typeof(IGetReferenceCountArgs);
            }
        }

        public int Count { get; set; }

        public Direction Direction { get; set; }

        public IEntity ReferencedEntity { get; set; }

        public IEnumerable<Type> ReferenceStorableTypes { get; set; }

        public IEnumerable<string> ReferenceTypes { get; set; }

        public IEnumerable<Type> ReferencingStorableTypes { get; set; }

        public IEnumerable<string> ReferencingTypes { get; set; }

        /// <summary>
        /// The setter discards any value, so this object keeps no supported command types.
        /// </summary>
        IEnumerable<Type> ICommandArgs.SupportedCommandTypes
        {
            set {}
        }
    }
}
