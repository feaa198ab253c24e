using System.Collections.Generic;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.BasicApi
{
    /// <summary>
    /// The elements of a basic API answer.
    /// </summary>
    public class BasicCollection<T> : ModelCollection<T>
    {
        public BasicCollection(IEnumerable<T> values)
            : base(values)
        {
        }
    }
}
