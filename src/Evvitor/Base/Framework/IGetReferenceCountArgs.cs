using System;
using System.Collections.Generic;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Counts the references to or from an entity; the storage sets Count. Direction decides
    /// which side of the reference is counted.
    /// </summary>
    public interface IGetReferenceCountArgs : ICommandArgs
    {
        int Count { get; set; }

        Direction Direction { get; }

        IEntity ReferencedEntity { get; }

        IEnumerable<Type> ReferenceStorableTypes { get; }

        IEnumerable<string> ReferenceTypes { get; }

        IEnumerable<Type> ReferencingStorableTypes { get; }

        IEnumerable<string> ReferencingTypes { get; }
    }
}
