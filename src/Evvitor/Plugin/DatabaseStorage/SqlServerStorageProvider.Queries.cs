/*
 * Each method answers one storage request with one SQL round trip, or two when plain texts are
 * recomputed. A method first checks its arguments and returns at once on empty or wrongly typed
 * input, without opening a command. Otherwise it builds a SqlCommand with @tenant from the storage
 * configuration, sends lists as table-valued parameters through the mappers, and reads the rows
 * back with Get. Where the SQL text is assembled at run time, a filter clause and its parameter
 * are both added only when their list is non-empty. The reference queries read rows in
 * evvitor.Reference like those SetEntitiesReferences writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.DatabaseStorage.SqlServer.SqlClient;
using Evvitor.Plugin.DatabaseStorage.StorableTypes;

namespace Evvitor.Plugin.DatabaseStorage
{
    /// <summary>
    /// The queries and commands of the DbStorageProvider that no other piece answers. Values go to
    /// SQL Server as parameters, lists as the evvitor.StringList, GuidList and IntList table types.
    /// </summary>
    public sealed partial class SqlServerStorageProvider : DbStorageProvider
    {
        #region IGetOriginKeysArgs

        /// <summary>
        /// Reads the origin keys of the given entity keys; keys of other storages' kinds are ignored.
        /// </summary>
        protected override bool ExecuteInStorage(DbStorage dbStorage, IGetOriginKeysArgs args)
        {
            // Keys that are not DbEntity.Key are dropped. Grouping by EntityKey keeps the first
            // key object of each entity, so the ToDictionary cannot throw on duplicates, and a
            // second key object with the same EntityKey gets no entry in the result.
            var primaryKeys = args.PrimaryKeys.CheckNull().OfType<DbEntity.Key>().GroupBy(k => k.EntityKey).ToDictionary(g => g.Key, g => g.First());
            // Result is set before the early return, so a caller with no usable keys gets an empty
            // dictionary rather than none.
            args.Result = new Dictionary<IPrimaryKey, string>();
            if (primaryKeys.Count == 0)
                return true;

            using (var command = new SqlCommand(@"
                    select e.EntityKey, e.OriginKey
                    from evvitor.Entity e with (nolock)
                        inner join @entityKeys k on e.Tenant = @tenant and e.EntityKey = k.Value"))
            {
                command.CommandType = CommandType.Text;
                AddClassParameter(command, "@tenant", GetTenant(dbStorage.Configuration));
                AddStructuredParameter(command, "@entityKeys", new GuidsMapper(primaryKeys.Keys));
                // An entity key with no Entity row in this tenant returns no row and so has no
                // entry in Result. Each returned EntityKey is mapped back to the key object kept
                // above.
                foreach (var (entityKey, originKey) in ExecuteReader(dbStorage, command, r => (Get<Guid>(r, "EntityKey"), Get<string>(r, "OriginKey"))))
                {
                    // The indexer overwrites instead of throwing, so a key returned twice keeps
                    // its last origin key.
                    args.Result[primaryKeys[entityKey]] = originKey;
                }
            }
            return true;
        }

        #endregion IGetOriginKeysArgs

        #region IGetReferenceCountArgs

        /// <summary>
        /// Counts the references (evvitor.Reference) that end at the referenced entity: as their
        /// target for Direction.Target, as their source for Direction.Source, at either end for
        /// Direction.Both. The filters on the reference's own type and storable type and on the
        /// other end's type and storable type apply only when given.
        /// </summary>
        protected override bool ExecuteInStorage(DbStorage dbStorage, IGetReferenceCountArgs getReferenceCount)
        {
            // Returns false, with Count unset, when the entity is not a DbEntity.
            if (!(getReferenceCount.ReferencedEntity is DbEntity referencedEntity))
                return false;

            // Storable types are compared by their Name against the ConnectionStorableType and
            // SourceStorableType or TargetStorableType columns.
            var referenceTypes = getReferenceCount.ReferenceTypes.CheckNull().ToList();
            var referenceStorableTypes = getReferenceCount.ReferenceStorableTypes.CheckNull().Select(t => t.Name).ToList();
            var referencingTypes = getReferenceCount.ReferencingTypes.CheckNull().ToList();
            var referencingStorableTypes = getReferenceCount.ReferencingStorableTypes.CheckNull().Select(t => t.Name).ToList();

            // One select per end; "that" is the column prefix of the other end.
            string selectForEnd(string self, string that) => $@"
                    select r.SourceKey, r.ConnectionType, r.TargetKey
                    from evvitor.[Reference] r with (nolock)
                    where r.Tenant = @tenant and r.{self}Key = @entityKey
                        {(referenceTypes.Count == 0 ? "" : "and r.ConnectionType in (select Value from @referenceTypes)")}
                        {(referenceStorableTypes.Count == 0 ? "" : "and r.ConnectionStorableType in (select Value from @referenceStorableTypes)")}
                        {(referencingTypes.Count == 0 ? "" : $"and r.{that}Type in (select Value from @referencingTypes)")}
                        {(referencingStorableTypes.Count == 0 ? "" : $"and r.{that}StorableType in (select Value from @referencingStorableTypes)")}";

            // selectForEnd fixes which end must be the entity and filters the other end. For
            // Direction.Target, self is "Target" and that is "Source", so the query keeps
            // r.TargetKey = @entityKey and checks r.SourceType and r.SourceStorableType against
            // the referencing filters.
            string references;
            switch (getReferenceCount.Direction)
            {
                case Direction.Source:
                    references = selectForEnd("Source", "Target");
                    break;
                case Direction.Target:
                    references = selectForEnd("Target", "Source");
                    break;
                // Any direction other than Source or Target counts both ends. Union removes
                // duplicates over SourceKey, ConnectionType and TargetKey, so two rows with the
                // same three values also count once.
                default:
                    // A reference from the entity to itself counts once.
                    references = selectForEnd("Source", "Target") + @"
                    union" + selectForEnd("Target", "Source");
                    break;
            }

            // The reference selects are wrapped in a derived table so count(*) can count them, the
            // union included.
            using (var command = new SqlCommand($"select count(*) from ({references}) x"))
            {
                command.CommandType = CommandType.Text;
                AddClassParameter(command, "@tenant", GetTenant(dbStorage.Configuration));
                AddStructParameter(command, "@entityKey", referencedEntity.EntityKey);
                // Each table parameter is added only under the same condition that put its clause
                // in the SQL, so the SQL never names a parameter the command lacks.
                if (referenceTypes.Count > 0)
                    AddStructuredParameter(command, "@referenceTypes", new StringsMapper(referenceTypes));
                if (referenceStorableTypes.Count > 0)
                    AddStructuredParameter(command, "@referenceStorableTypes", new StringsMapper(referenceStorableTypes));
                if (referencingTypes.Count > 0)
                    AddStructuredParameter(command, "@referencingTypes", new StringsMapper(referencingTypes));
                if (referencingStorableTypes.Count > 0)
                    AddStructuredParameter(command, "@referencingStorableTypes", new StringsMapper(referencingStorableTypes));

                getReferenceCount.Count = ExecuteScalar<int>(dbStorage, command);
            }
            return true;
        }

        #endregion IGetReferenceCountArgs

        #region IGetStopwordsArgs

        /// <summary>
        /// The stopwords SQL Server's full-text search keeps for the languages of the cultures;
        /// every asked culture gets a set, empty for a language without stopwords.
        /// </summary>
        protected override bool ExecuteInStorage(DbStorage dbStorage, IGetStopwordsArgs args)
        {
            // Null cultures are dropped and repeats removed, so ToDictionary below gets unique
            // keys.
            var cultures = args.Cultures.CheckNull().Where(c => c != null).Distinct().ToList();
            // Every culture gets its set before the query, so a language with no stopword rows
            // keeps an empty set instead of being missing.
            args.Stopwords = cultures.ToDictionary(c => c, c => new StopwordSet(c));
            if (cultures.Count == 0)
                return true;

            using (var command = new SqlCommand(@"
                    select s.language_id as LCID, s.stopword as Word
                    from sys.fulltext_system_stopwords s
                        inner join @lcids l on s.language_id = l.Value"))
            {
                command.CommandType = CommandType.Text;
                AddStructuredParameter(command, "@lcids", new IntsMapper(cultures.Select(c => c.LCID)));
                foreach (var (lcid, word) in ExecuteReader(dbStorage, command, r => (Get<int>(r, "LCID"), Get<string>(r, "Word"))))
                {
                    // Distinct cultures can report the same LCID, so each word is added to every
                    // culture that has the row's LCID.
                    foreach (var culture in cultures.Where(c => c.LCID == lcid))
                    {
                        args.Stopwords[culture].Add(word);
                    }
                }
            }
            return true;
        }

        #endregion IGetStopwordsArgs

        #region IMoveRenderedDiagramsToFilesCommand

        /// <summary>
        /// Moves rendered diagram attributes into file entities in the storage: each attribute
        /// type prefix comes with its new attribute type prefix, the file extension and MIME type.
        /// The procedure returns the keys of the changed entities.
        /// </summary>
        protected override bool ExecuteInStorage(DbStorage dbStorage, IMoveRenderedDiagramsToFilesCommand moveRenderedDiagramsToFiles, out HashSet<Guid> changedEntities)
        {
            var prefixes = moveRenderedDiagramsToFiles.AttributeTypePrefixes.CheckNull().ToList();
            using (var command = new SqlCommand("evvitor.MoveRenderedDiagramsToFiles"))
            {
                command.CommandType = CommandType.StoredProcedure;
                // The procedure may take up to 3600 seconds, one hour.
                command.CommandTimeout = 3600;
                AddClassParameter(command, "@tenant", GetTenant(dbStorage.Configuration));
                AddClassParameter(command, "@fileType", moveRenderedDiagramsToFiles.FileType);
                AddStructuredParameter(command, "@attributeTypePrefixes", new StringsMapper(prefixes));
                // FilterMapping drops mapping entries whose key is not one of the prefixes, so the
                // procedure only gets extensions, MIME types and new prefixes for the prefixes it
                // was asked to move.
                AddStructuredParameter(command, "@newAttributeTypePrefixes", new KeyValueStringMapper(FilterMapping(moveRenderedDiagramsToFiles.OldToNewAttributeTypeMapping, prefixes)));
                AddStructuredParameter(command, "@extensions", new KeyValueStringMapper(FilterMapping(moveRenderedDiagramsToFiles.ExtensionMapping, prefixes)));
                AddStructuredParameter(command, "@mimeTypes", new KeyValueStringMapper(FilterMapping(moveRenderedDiagramsToFiles.MimeTypeMapping, prefixes)));

                // The procedure returns the changed keys in a column named Value. ToHashSet keeps
                // each key once, so the count below is of distinct entities.
                changedEntities = ExecuteReader(dbStorage, command, r => Get<Guid>(r, "Value")).ToHashSet();
                moveRenderedDiagramsToFiles.ChangedEntitiesCount = changedEntities.Count;
                // True only when at least one entity changed.
                return changedEntities.Count > 0;
            }
        }

        /// <summary>
        /// Keys are matched by the collection's Contains, for a list an exact, case-sensitive
        /// string match. Order of the mapping is kept.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> FilterMapping(IDictionary<string, string> mapping, ICollection<string> prefixes)
        {
            return mapping.CheckNull().Where(m => prefixes.Contains(m.Key));
        }

        #endregion IMoveRenderedDiagramsToFilesCommand

        #region IMyInfoCountArgs

        /// <summary>
        /// Counts the entities of the given types that are assigned to the user, only those new in
        /// the last DaySpan days when a day span is given.
        /// </summary>
        protected override bool ExecuteInStorage(DbStorage dbStorage, IMyInfoCountArgs args)
        {
            // Returns false, with Count unset, when AssignedTo is not a DbUser.
            if (!(args.AssignedTo is DbUser user))
                return false;

            using (var command = new SqlCommand("evvitor.MyInfoCount"))
            {
                command.CommandType = CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", GetTenant(dbStorage.Configuration));
                AddStructParameter(command, "@userKey", user.EntityKey);
                AddClassParameter(command, "@userOriginKey", user.OriginKey);
                AddStructuredParameter(command, "@types", new StringsMapper(args.TypeStringFilter.CheckNull()));
                // A negative day span is sent as 0.
                AddStructParameter(command, "@daySpan", Math.Max(args.DaySpan, 0));
                args.Count = ExecuteScalar<int>(dbStorage, command);
            }
            return true;
        }

        #endregion IMyInfoCountArgs

        #region IUpdatePlainTextValueCommand, IUpdatePlainTextValueAndSetKeyWords

        /// <summary>
        /// Recomputes the plain text of the searchable attributes.
        /// </summary>
        protected override bool ExecuteInStorage(DbStorage dbStorage, IUpdatePlainTextValueCommand args)
        {
            // The set of changed entity keys is discarded here. This command returns true whatever
            // changed.
            UpdatePlainTextValues(dbStorage, dbStorage.SearchableAttributes);
            return true;
        }

        /// <summary>
        /// Recomputes the plain text of the HTML attribute types, and with it their search data and
        /// keywords.
        /// </summary>
        protected override void ExecuteInStorage(DbStorage dbStorage, IUpdatePlainTextValueAndSetKeyWords updatePlainTextValueAndSetKeyWords, out HashSet<Guid> changedEntities)
        {
            // Unlike the method above, the changed keys are passed back through the out set.
            changedEntities = UpdatePlainTextValues(dbStorage, updatePlainTextValueAndSetKeyWords.HtmlAttributeTypes);
        }

        /// <summary>
        /// Reads the stored values of the attribute types, turns them into plain text (the
        /// OnlyPlainTextAttributeListMapper strips the HTML) and writes the plain texts that changed,
        /// with the search data and the keywords of the searchable ones. Returns the keys of the
        /// changed entities.
        /// </summary>
        private HashSet<Guid> UpdatePlainTextValues(DbStorage dbStorage, IEnumerable<string> attributeTypes)
        {
            var types = attributeTypes.CheckNull().ToList();
            // Without attribute types neither query runs and no entity is reported as changed.
            if (types.Count == 0)
                return new HashSet<Guid>();

            var tenant = GetTenant(dbStorage.Configuration);
            List<(Guid, string, int, string)> texts;
            using (var command = new SqlCommand(@"
                    select a.EntityKey, a.[Type], a.LCID, a.DataType, a.Value
                    from evvitor.Attribute a with (nolock)
                        inner join @types t on a.Tenant = @tenant and a.[Type] = t.Value
                    where a.Value is not null"))
            {
                command.CommandType = CommandType.Text;
                AddClassParameter(command, "@tenant", tenant);
                AddStructuredParameter(command, "@types", new StringsMapper(types));
                // Each value is deserialized by its stored DataType and turned into a string with
                // the invariant culture, so numbers and dates do not depend on the server's
                // culture. A null result becomes an empty string. ToList reads all rows before the
                // reader's command is disposed and the update runs.
                texts = ExecuteReader(dbStorage, command, r => (Get<Guid>(r, "EntityKey"), Get<string>(r, "Type"), Get<int>(r, "LCID"),
                                                                  Convert.ToString(dbStorage.TryDeserialize(Get<string>(r, "DataType"), Get<string>(r, "Value")), CultureInfo.InvariantCulture)))
                        .ToList();
            }
            // No stored non-null values means nothing to update.
            if (texts.Count == 0)
                return new HashSet<Guid>();

            // Only rows whose new plain text differs are updated. The compare treats null as empty
            // and is case-sensitive: stored 'Hello' against new 'hello' is a change, stored null
            // against new '' is not. @changed records each updated row with its plain text, or its
            // Value where the plain text is null. SearchData then takes that text, and the
            // keywords of those rows are deleted and rebuilt only for attribute types with keyword
            // search enabled, each word cut to 50 characters. An updated attribute of a type
            // without keyword search loses its keyword rows.
            using (var command = new SqlCommand(@"
                    set nocount on;
                    declare @changed table (EntityKey uniqueidentifier, [Type] nvarchar(255), LCID int, Value nvarchar(max));

                    update a
                        set a.PlainTextValue = p.PlainTextValue
                        output inserted.EntityKey, inserted.[Type], inserted.LCID, isnull(inserted.PlainTextValue, inserted.Value) into @changed
                    from evvitor.Attribute a
                        inner join @attributes p on a.Tenant = @tenant and a.EntityKey = p.EntityKey and a.[Type] = p.[Type] and a.LCID = p.LCID
                    where isnull(a.PlainTextValue, N'') <> isnull(p.PlainTextValue, N'') collate SQL_Latin1_General_CP1_CS_AS;

                    update s
                        set s.Value = c.Value
                    from evvitor.SearchData s
                        inner join @changed c on s.Tenant = @tenant and s.EntityKey = c.EntityKey and s.[Type] = c.[Type] and s.LCID = c.LCID;

                    delete k
                    from evvitor.Keywords k
                        inner join @changed c on k.Tenant = @tenant and k.EntityKey = c.EntityKey and k.[Type] = c.[Type] and k.LCID = c.LCID;

                    insert into evvitor.Keywords (Tenant, EntityKey, [Type], LCID, Word, Hits)
                    select @tenant, c.EntityKey, c.[Type], c.LCID, left(w.Word, 50), w.Hits
                    from @changed c
                        inner join evvitor.SearchableAttribute sa with (nolock) on sa.Tenant = @tenant and sa.AttributeType = c.[Type] and sa.KeywordSearchEnabled <> 0
                        cross apply evvitor.SplitKeywords(c.Value, c.LCID) w;

                    select distinct EntityKey as Value from @changed;
                    set nocount off;"))
            {
                command.CommandType = CommandType.Text;
                command.CommandTimeout = 3600;
                AddClassParameter(command, "@tenant", tenant);
                AddStructuredParameter(command, "@attributes", new OnlyPlainTextAttributeListMapper(texts));
                // Keys are distinct in the SQL. An entity is reported once even when several of
                // its attributes changed.
                return ExecuteReader(dbStorage, command, r => Get<Guid>(r, "Value")).ToHashSet();
            }
        }

        #endregion IUpdatePlainTextValueCommand, IUpdatePlainTextValueAndSetKeyWords

        #region IRemoveAllButOneParentRelationsArgs

        /// <summary>
        /// Keeps one parent per child for each given parent relation (the first by the ordering
        /// attribute) and removes the others; returns the keys of the changed entities.
        /// </summary>
        protected override IEnumerable<Guid> SearchInStorage(DbStorage storage, IRemoveAllButOneParentRelationsArgs args)
        {
            var relations = args.Relations.CheckNull().ToList();
            // No relations: the procedure is not called and no keys are returned.
            if (relations.Count == 0)
                return Enumerable.Empty<Guid>();

            using (var command = new SqlCommand("evvitor.RemoveAllButOneParentRelations"))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 3600;
                AddClassParameter(command, "@tenant", GetTenant(storage.Configuration));
                AddClassParameter(command, "@orderByAttribute", args.OrderRelationsByAttribute);
                // Each relation object is sent whole as the value, keyed by its ChildType.
                AddStructuredParameter(command, "@relations", new KeyValueJsonMapper(relations.Select(r => new KeyValuePair<string, object>(r.ChildType, r))));
                // The keys are read into a list inside the using block, before the command is
                // disposed.
                return ExecuteReader(storage, command, r => Get<Guid>(r, "Value")).ToList();
            }
        }

        #endregion IRemoveAllButOneParentRelationsArgs

        #region IConnectedItemsArgs

        /// <summary>
        /// Finds the items joined to the given item through one connection item (two ItemRelation
        /// hops), in the direction the arguments give, as the connection-and-connected search does.
        /// The connection items go to the out set.
        /// </summary>
        protected override IEnumerable<Guid> SearchInStorage(DbStorage storage, IConnectedItemsArgs args, out HashSet<Guid> connections)
        {
            // The out set is created first, so it is empty, never unassigned, on the early
            // returns.
            connections = new HashSet<Guid>();
            // The null-conditional covers null args as well as an item that is not a DbItem.
            if (!(args?.Item is DbItem item))
                return Enumerable.Empty<Guid>();

            var connectionTypes = args.ConnectionTypes.CheckNull().ToList();
            var connectedTypes = args.ConnectedTypes.CheckNull().ToList();
            var connectionFilter = connectionTypes.Count == 0 ? "" : "and i2.Type in (select Value from @connectionTypes)";
            // A local function because the found item has alias i1 in one query and i3 in the
            // other. The connection filter always applies to i2.
            string connectedFilter(string alias) => connectedTypes.Count == 0 ? "" : $"and {alias}.Type in (select Value from @connectedTypes)";

            // Towards the item: found item (i1) -> connection (i2) -> given item (i3).
            var towards = $@"
                    select i1.EntityKey as ConnectedKey, i2.EntityKey as ConnectionKey
                    from evvitor.Entity i1 with (nolock)
                        inner join evvitor.ItemRelation r1 with (nolock) on i1.Tenant = @tenant and i1.EntityType = 'IItem' and r1.Tenant = i1.Tenant and r1.SourceKey = i1.EntityKey {connectedFilter("i1")}
                        inner join evvitor.Entity i2 with (nolock) on i2.Tenant = r1.Tenant and i2.EntityType = 'IItem' and i2.EntityKey = r1.TargetKey {connectionFilter}
                        inner join evvitor.ItemRelation r2 with (nolock) on r2.Tenant = i2.Tenant and r2.SourceKey = i2.EntityKey and r2.TargetKey = @itemKey";
            // Away from the item: given item -> connection (i2) -> found item (i3).
            var away = $@"
                    select i3.EntityKey as ConnectedKey, i2.EntityKey as ConnectionKey
                    from evvitor.ItemRelation r1 with (nolock)
                        inner join evvitor.Entity i2 with (nolock) on r1.Tenant = @tenant and r1.SourceKey = @itemKey and i2.Tenant = r1.Tenant and i2.EntityType = 'IItem' and i2.EntityKey = r1.TargetKey {connectionFilter}
                        inner join evvitor.ItemRelation r2 with (nolock) on r2.Tenant = i2.Tenant and r2.SourceKey = i2.EntityKey
                        inner join evvitor.Entity i3 with (nolock) on i3.Tenant = r2.Tenant and i3.EntityType = 'IItem' and i3.EntityKey = r2.TargetKey {connectedFilter("i3")}";

            // Forward and Backward as the in-memory search of the DbStorageProvider reads them.
            string pairs;
            // Source takes items whose relations lead to the given item, Target items reached from
            // it. Any other direction joins both with union, which drops repeated pairs of found
            // item and connection.
            switch (args.Direction)
            {
                case Direction.Source:
                    pairs = towards;
                    break;
                case Direction.Target:
                    pairs = away;
                    break;
                default:
                    pairs = towards + @"
                    union" + away;
                    break;
            }

            // TOP limits pairs, not distinct found items, and there is no ORDER BY, so which pairs
            // return is not fixed. With a limit of 10, two connections to the same found item give
            // 10 pairs but only 9 keys.
            using (var command = new SqlCommand($"select {(args.Limit > 0 ? "top (@limit)" : "")} p.ConnectedKey, p.ConnectionKey from ({pairs}) p"))
            {
                command.CommandType = CommandType.Text;
                AddClassParameter(command, "@tenant", GetTenant(storage.Configuration));
                AddStructParameter(command, "@itemKey", item.EntityKey);
                if (args.Limit > 0)
                    AddStructParameter(command, "@limit", args.Limit);
                if (connectionTypes.Count > 0)
                    AddStructuredParameter(command, "@connectionTypes", new StringsMapper(connectionTypes));
                if (connectedTypes.Count > 0)
                    AddStructuredParameter(command, "@connectedTypes", new StringsMapper(connectedTypes));

                var found = ExecuteReader(storage, command, r => (Connected: Get<Guid>(r, "ConnectedKey"), Connection: Get<Guid>(r, "ConnectionKey"))).ToList();
                // Connections are collected from every returned pair, so they stay in step with
                // the limit.
                connections.UnionWith(found.Select(x => x.Connection));
                // A found item reached through several connections is returned once.
                return found.Select(x => x.Connected).Distinct().ToList();
            }
        }

        #endregion IConnectedItemsArgs

        #region ICustomSearchArgs

        /// <summary>
        /// Runs the caller's stored procedure with @tenant and the caller's text parameters; it
        /// returns the EntityKey and EntityType of the found entities.
        /// </summary>
        protected override IEnumerable<Tuple<Guid, string>> SearchInStorage(DbStorage storage, ICustomSearchArgs customSearchArgs)
        {
            // The procedure name comes from the caller and must exist in the database.
            using (var command = new SqlCommand(customSearchArgs.StoredProcedureName))
            {
                command.CommandType = CommandType.StoredProcedure;
                AddClassParameter(command, "@tenant", GetTenant(storage.Configuration));
                foreach (var parameter in customSearchArgs.Parameters.CheckNull())
                {
                    // A missing @ is added with an ordinal check: "name" becomes "@name", "@name"
                    // stays. Every value is added as a class parameter.
                    AddClassParameter(command, parameter.Key.StartsWith("@", StringComparison.Ordinal) ? parameter.Key : "@" + parameter.Key, parameter.Value);
                }
                // The procedure must return EntityKey and EntityType columns, read by name.
                return ExecuteReader(storage, command, r => Tuple.Create(Get<Guid>(r, "EntityKey"), Get<string>(r, "EntityType"))).ToList();
            }
        }

        #endregion ICustomSearchArgs

        #region ILinkedToFileArgs

        /// <summary>
        /// The entities whose links-value attributes link to the file (the references those
        /// attributes leave in evvitor.Reference).
        /// </summary>
        protected override IEnumerable<(Guid, string)> SearchInStorage(DbStorage storage, ILinkedToFileArgs linkedToFileArgs)
        {
            // A file that is not a DbFile gives no result, without a query.
            if (!(linkedToFileArgs.File is DbFile file))
                return Enumerable.Empty<(Guid, string)>();

            // The join on LinksValueAttribute keeps only references whose ConnectionType is a
            // links-value attribute type, dropping other attribute references to the same file.
            // Distinct returns an entity once even when several of its attributes link to the
            // file.
            using (var command = new SqlCommand(@"
                    select distinct r.SourceKey as EntityKey, r.SourceStorableType as EntityType
                    from evvitor.[Reference] r with (nolock)
                        inner join evvitor.LinksValueAttribute l with (nolock) on l.Tenant = r.Tenant and l.AttributeType = r.ConnectionType
                    where r.Tenant = @tenant and r.TargetKey = @fileKey and r.ConnectionStorableType = 'IAttribute'"))
            {
                command.CommandType = CommandType.Text;
                AddClassParameter(command, "@tenant", GetTenant(storage.Configuration));
                AddStructParameter(command, "@fileKey", file.EntityKey);
                return ExecuteReader(storage, command, r => (Get<Guid>(r, "EntityKey"), Get<string>(r, "EntityType"))).ToList();
            }
        }

        #endregion ILinkedToFileArgs
    }
}
