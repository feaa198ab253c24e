/*
 * Holds a settable list of attribute type names and a count of changed entities. Supported command
 * types are accepted and then ignored.
 */
using System;
using System.Collections.Generic;

using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    #region ARGS IMPLEMENTATIONS

    public class SetPipesOnAttributesQuery : ISetPipesOnAttributes
    {
        public Type CommandType => typeof(ISetPipesOnAttributes);

        public IEnumerable<string> AttributeTypes { get; set; }

        public int ChangedEntitiesCount { get; set; }

        /// <summary>
        /// The setter body is empty, so assigned values are discarded.
        /// </summary>
        public IEnumerable<Type> SupportedCommandTypes { set { } }
    }

    #endregion ARGS IMPLEMENTATIONS
}
