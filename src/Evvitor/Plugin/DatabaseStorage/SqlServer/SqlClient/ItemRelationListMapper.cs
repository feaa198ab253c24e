/*
 * Sends GUID pairs as evvitor.ItemRelationList and keeps the base's default SourceKey and
 * TargetKey column names and its removal of duplicate pairs.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    public class ItemRelationListMapper : RelationListMapperBase
    {
        const string TYPENAME = "evvitor.ItemRelationList";


        public ItemRelationListMapper(IEnumerable<Tuple<Guid, Guid>> source) : base(source)
        {

        }

        public override string TypeName => TYPENAME;
    }
}
