/*
 * Sends GUID pairs as evvitor.LinkList and renames the base columns, so Item1 lands in DiagramKey
 * and Item2 in ItemKey. The base drops duplicate pairs.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient
{
    public class LinkListMapper : RelationListMapperBase
    {
        private const string KEY0 = "DiagramKey";
        private const string KEY1 = "ItemKey";
        private const string TYPENAME = "evvitor.LinkList";


        public LinkListMapper(IEnumerable<Tuple<Guid, Guid>> source) : base(source) { }

        public override string TypeName => TYPENAME;

        protected override string Key0 => KEY0;

        protected override string Key1 => KEY1;
    }
}
