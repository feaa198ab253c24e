/*
 * Counts, per origin key, how many of these scopes are open, in a static dictionary shared by all
 * instances. Constructing a scope increments the key's count, and disposing it decrements the
 * count. IsSuspended reports true while the count is above zero, so nested or concurrent scopes on
 * the same key keep it suspended until the last of them is disposed.
 */
using System;
using System.Collections.Concurrent;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework
{
    public class SuspendAutoTransitionsScope : IDisposable
    {
        #region private variables 

        private readonly string _originKey;

        #endregion

        #region private static variables

        private static ConcurrentDictionary<string, int> _scopes = new ConcurrentDictionary<string, int>();

        #endregion

        #region constructors 

        public SuspendAutoTransitionsScope(string originKey)
        {
            if (string.IsNullOrWhiteSpace(originKey))
            {
                throw new ParameterException(nameof(originKey), ".ctor");
            }
            _originKey = originKey;

            _scopes.AddOrUpdate(_originKey, 1, (k, v) => v + 1);
        }

        /// <summary>
        /// A null entity passes a null key, so the chained constructor throws ParameterException.
        /// </summary>
        public SuspendAutoTransitionsScope(IEntity entity) : this(entity?.OriginKey)
        {

        }
        #endregion

        #region public methods

        public static bool IsSuspended(string originKey)
        {
            if (string.IsNullOrWhiteSpace(originKey))
            {
                return false;
            }
            // A missing key leaves value at 0, which reads as not suspended.
            _scopes.TryGetValue(originKey, out int value)
;
            return value > 0;
        }

        public static bool IsSuspended(IEntity entity)
        {
            if (entity == null)
            {
                return false;
            }

            return IsSuspended(entity.OriginKey);
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            _scopes.AddOrUpdate(_originKey, 0, (k, v) => v - 1);
        }

        #endregion
    }
}
