/*
 * Takes a set of primary keys whose origin keys are wanted. The answer is stored back as a map
 * from each key to a string in Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class GetOriginKeysArgs : Evvitor.Base.Framework.Storage.IGetOriginKeysArgs
    {
        /// <summary>
        /// Turning the keys into a hash set collapses duplicates, as judged by the keys' own
        /// equality, into one entry.
        /// </summary>
        public GetOriginKeysArgs(IEnumerable<IPrimaryKey> primaryKeys) =>
            PrimaryKeys = primaryKeys.ToHashSet();

        public Type CommandType { get => typeof(Evvitor.Base.Framework.Storage.IGetOriginKeysArgs); }

        public IEnumerable<IPrimaryKey> PrimaryKeys { get; }

        public Dictionary<IPrimaryKey, string> Result { get; set; }

        public IEnumerable<Type> SupportedCommandTypes { private get; set; }
    }

    #endregion ARGS IMPLEMENTATIONS
}
