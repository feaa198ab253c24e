using System.Collections.Generic;

namespace Evvitor.Base.Framework.Storage
{
    /// <summary>
    /// Asks for the origin key of each primary key; the storage fills Result.
    /// </summary>
    public interface IGetOriginKeysArgs : ICommandArgs
    {
        IEnumerable<IPrimaryKey> PrimaryKeys { get; }

        Dictionary<IPrimaryKey, string> Result { get; set; }
    }
}
