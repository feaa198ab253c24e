/*
 * Contract for one stored attribute value of an entity: its type, culture and value, plus the
 * owning entity and that entity's key.
 */
using System.Globalization;

namespace Evvitor.Base.Framework
{ 
    public interface IAttribute : IStorable
    {
        CultureInfo Culture { get; }

        [StorageDependency]
        IEntity Entity { get; }

        IPrimaryKey EntityKey { get; }

        string Type { get; }

        object Value { get; set; }
    }
}
