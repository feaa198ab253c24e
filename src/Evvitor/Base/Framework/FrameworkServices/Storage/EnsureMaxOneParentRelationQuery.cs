/*
 * Collects parent relations together with an attribute name to order them by, as arguments for
 * IRemoveAllButOneParentRelationsArgs, with a settable Changes count.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Storage
{
    public class EnsureMaxOneParentRelationQuery : IRemoveAllButOneParentRelationsArgs
    {
        /// <summary>
        /// A set, so AddRelation ignores a relation equal to one already added under
        /// ParentRelation's equality; Relations exposes this set directly, in no guaranteed order.
        /// </summary>
        private readonly HashSet<ParentRelation> _relations = new HashSet<ParentRelation>();

        public EnsureMaxOneParentRelationQuery(string orderRelationsByAttribute)
        {
            OrderRelationsByAttribute = orderRelationsByAttribute;
        }

        public int Changes { get; set; }

        public Type CommandType => typeof(IRemoveAllButOneParentRelationsArgs);

        public string OrderRelationsByAttribute { get; private set; }
        public IEnumerable<ParentRelation> Relations => _relations;

        public IEnumerable<Type> SupportedCommandTypes { get; set; }

        public void AddRelation(ParentRelation relation)
        {
            _relations.Add(relation);
        }
    }
}
