using System.Collections.Generic;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.PowerPlatformApi
{
    /// <summary>
    /// The elements of a Power Platform API answer.
    /// </summary>
    public class PowerPlatformCollection<T> : ModelCollection<T>
    {
        public PowerPlatformCollection(IEnumerable<T> values)
            : base(values)
        {
        }
    }
}
