/*
 * Anonymizes one tenant's data in a SQL Server storage in place: it rewrites attribute texts, link
 * values, search data and keywords, drops search queries and rendered graphics, and replaces file
 * contents with bundled samples. Run checks the storage and builds a connection string.
 * AnonymizeStorage then runs every step on one connection inside one transaction, which is rolled
 * back on a SqlException or in Simulate mode and committed otherwise. PrepareFunctions first
 * decides whether the SQL helper AnonymizeValue can be installed, and that flag picks the enhanced
 * or legacy attribute script and gates the customization step. Type lists reach the scripts as
 * table-valued parameters built by the two nested mapper classes.
 */
using Microsoft.SqlServer.Server;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using static Evvitor.Base.Framework.FrameworkServices.Configuration.Method.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Converter operation configured from an OperationSetting. Run returns false when the storage
    /// is not an ApplicationLayerStorage, when its context is invalid, or when a SqlException
    /// forces a rollback, and true otherwise, including a simulated run.
    /// </summary>
    public class Anonymize : CustomStorageOperationBase
    {
        #region Constants

        /// <summary>
        /// Customization script, which calls evvitor.AnonymizeValue throughout. It copies the table
        /// parameters into temp tables and rewrites the given attribute values on generic
        /// customization entities. For create-attribute customizations it first pairs every
        /// attribute value of those entities with a new anonymized value in #customAttributeTypes.
        /// It then renames attribute types built as 'ATX_CUSTOM_' plus an old value without
        /// underscores, so old 'cost_center' matches type 'ATX_CUSTOM_costcenter'. The new type
        /// name is the new value upper-cased without underscores. AT_ID then takes that same new
        /// value, so the ID and the renamed type stay in step.
        /// </summary>
        private const string ANONYMIZE_CUSTOMIZATIONS_COMMAND_TEXT = @"
            drop table if exists #attributeCustomizationAttributeTypes
            select *
            into #attributeCustomizationAttributeTypes
            from @attributeCustomizationAttributeTypes

            drop table if exists #createAttributeCustomizations
            select *
            into #createAttributeCustomizations
            from @createAttributeCustomizations

            drop table if exists #customizationAttributeTypes
            select *
            into #customizationAttributeTypes
            from @customizationAttributeTypes

            drop table if exists #customizations
            select *
            into #customizations
            from @customizations

            drop table if exists #customSelectionValues
            select *
            into #customSelectionValues
            from @customSelectionValues

            -- Update values of generic customizations
            update a
            set [Value] = evvitor.AnonymizeValue(LCID, a.Value)
            from evvitor.Attribute a
                inner join #customizationAttributeTypes t on a.[Type] = t.[Key] and a.Tenant = @tenant
                inner join evvitor.Entity e on e.Tenant = @tenant and e.EntityKey = a.EntityKey
                inner join #customizations x on x.[Value] = e.[Type]

            drop table if exists #customAttributeTypes

            select a.Value as OldValue, evvitor.AnonymizeValue(LCID, a.Value) as NewValue
            into #customAttributeTypes
            from evvitor.Attribute a
                join evvitor.Entity e on a.Tenant = @tenant and e.Tenant = @tenant and a.EntityKey = e.EntityKey
                join #createAttributeCustomizations t on e.Type = t.Value

            -- Update attribute types
            update a
            set Type = 'ATX_CUSTOM_' + upper(replace(t.NewValue, '_', ''))
            from evvitor.Attribute a
            join #customAttributeTypes t on a.Type = 'ATX_CUSTOM_' + replace(t.OldValue, '_', '')
            where a.Tenant = @tenant

            -- Update values of create attribute customizations
            update a
            set [Value] = case t.[Value]
                when 'SipAddress' then replicate('X', len(a.[Value])) + '@example.com'
                when 'Email' then replicate('X', len(a.[Value])) + '@example.com'
                when 'PhoneNumber' then '+' + replicate('1. ', len(a.[Value]))
                when 'FaxNumber' then '+' + replicate('1. ', len(a.[Value]))
                when 'Html' then '<?xml version=""1.0"" encoding=""utf-8""?><div>' + evvitor.AnonymizeValue(LCID, a.Value) + '</div>'
                else ISNULL(ct.NewValue, evvitor.AnonymizeValue(LCID, a.Value))
            end
            from evvitor.Attribute a
                inner join #attributeCustomizationAttributeTypes t on a.[Type] = t.[Key] and a.Tenant = @tenant
                inner join evvitor.Entity e on e.Tenant = @tenant and e.EntityKey = a.EntityKey
                inner join #createAttributeCustomizations x on x.[Value] = e.[Type]
                left outer join #customAttributeTypes ct on a.Type = 'AT_ID' and a.Value = ct.OldValue

            -- TODO: Anonymize custom attributes also within evvitor.SearchData
            -- TODO: Add Anonymization of custom attribute values
            /*
                @customSelectionValues
                AT_ID
                AT_NAME
                + change values containing old AVTX_CUSTOM_[old AT_ID to upper]
            */";

        /// <summary>
        /// File script, run unless KeepFiles is set. Files whose extension has a row in
        /// dbo.SampleFiles get that sample's data and MIME type. Files with no sample for their
        /// extension are deleted, except 'syex' and 'sytx' files, which keep their content. Every
        /// file name of the tenant is then replaced by the dash-free text of one new GUID, repeated
        /// once per started 32 characters and cut with substring from position 0. A 40 character
        /// name takes two copies (64 characters) and yields 39 characters.
        /// </summary>
        private const string ANONYMIZE_FILES_COMMAND_TEXT = @"
            update f
            set f.[Data] = d.[Data],
                f.MimeType = d.MimeType
            from evvitor.[File] f
                inner join dbo.SampleFiles d on f.Extension = d.Extension and f.Tenant = @tenant

            delete f
            from evvitor.[File] f
                left outer join dbo.SampleFiles s on f.Extension = s.Extension
            where
                f.Tenant = @tenant
                and s.[Data] is null
                and f.Extension not in ('syex', 'sytx')

            update evvitor.[File] set [Name] = substring(replicate(replace(newid(), '-', ''), ceiling(len([Name]) / 32.0)), 0, len([Name])) where Tenant = @tenant
        ";

        /// <summary>
        /// Creates dbo.SampleFiles when no table of that name exists, and truncates it in both
        /// cases, so rows left in an existing table never mix with the samples CreateSampleFile
        /// inserts next.
        /// </summary>
        private const string CREATE_SAMPLE_FILES_TABLE_COMMAND_TEXT = @"
            if not exists (select * from sys.tables where [Name] = 'SampleFiles')
            begin
                CREATE TABLE [dbo].[SampleFiles](
                    [Extension] [nvarchar](256) NULL,
                    [MimeType] [nvarchar](256) NULL,
                    [Data] [varbinary](max) NOT NULL
                ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY]
            end
            truncate table dbo.SampleFiles
            ";

        private const string DELETE_ALL_RENDERINGS_COMMAND_TEXT = @"
            delete from evvitor.Attribute where Tenant = @tenant and ([Type] like 'application/x-attribute.rendered-%' or [Type] like 'application/x-attribute.hash.%')
            delete from evvitor.SearchData where Tenant = @tenant and ([Type] like 'application/x-attribute.rendered-%' or [Type] like 'application/x-attribute.hash.%')
            ";

        /// <summary>
        /// Removes the helper table at the end of AnonymizeStorage. The existence check lets the
        /// batch succeed even when the table is already gone.
        /// </summary>
        private const string DROP_SAMPLE_FILES_TABLE_COMMAND_TEXT = @"
            if exists (select * from sys.tables where [Name] = 'SampleFiles')
            begin
                DROP TABLE [dbo].[SampleFiles]
            end";

        /// <summary>
        /// Search queries are deleted through evvitor.DeleteEntities, using their entity keys.
        /// </summary>
        private const string DROP_SEARCHQUERIES_COMMAND = @"
            declare @entityKeys evvitor.GuidList
            insert into @entityKeys
            select EntityKey from evvitor.Entity where Tenant = @tenant and Type = 'OTX_SYSSETTING_SEARCH_QUERY'

            exec evvitor.DeleteEntities @entityKeys = @entityKeys, @tenant = @tenant";

        private const string ENHANCED_ANONYMIZE_ATTRIBUTES_COMMAND_TEXT = @"
            drop table if exists #attributeTypes
            drop table if exists #linkValueAttributeTypes
            drop table if exists #types

            select *
            into #attributeTypes
            from @attributeTypes

            select *
            into #linkValueAttributeTypes
            from @linkValueAttributeTypes

            select *
            into #types
            from @types

            update a
            set [Value] = case t.[Value]
                when 'SipAddress' then replicate('X', len(a.[Value])) + '@example.com'
                when 'Email' then replicate('X', len(a.[Value])) + '@example.com'
                when 'PhoneNumber' then '+' + replicate('1', len(a.[Value]))
                when 'FaxNumber' then '+' + replicate('1', len(a.[Value]))
                when 'Html' then N'<?xml version=""1.0"" encoding=""utf-8""?><div>' + evvitor.AnonymizeValue(LCID, a.Value) + N'</div>'
                else evvitor.AnonymizeValue(LCID, a.Value)
            end
            from evvitor.Attribute a
                inner join @attributeTypes t on a.[Type] = t.[Key] and a.Tenant = @tenant
                inner join evvitor.Entity e on e.Tenant = @tenant and e.EntityKey = a.EntityKey
                inner join @types x on x.[Value] = e.[Type]
            where e.OriginKey <> 'a364f30b-a126-4a74-9e1a-1df87f2a6074' or a.[Type] <> 'application/x-property.Name'
            -- Don't change the admin users name.

            update a
            set PlainTextValue = substring(a.[Value], len('<?xml version=""1.0"" encoding=""utf-8""?><div>') + 1, len(a.[Value]) - len('<?xml version=""1.0"" encoding=""utf-8""?><div></div>'))
            from evvitor.Attribute a
                inner join @attributeTypes t on a.Tenant = @tenant and a.[Type] = t.[Key] and t.[Value] = 'Html'
                inner join evvitor.Entity e on e.Tenant = @tenant and e.EntityKey = a.EntityKey
                inner join @types x on x.[Value] = e.[Type]
            where a.Value like '<?xml version=""1.0"" encoding=""utf-8""?><div>%</div>'

            drop table if exists #tmp
            select convert(xml, s.[Value]) as XmlAttributeValue, s.*
                into #tmp
                from evvitor.Attribute s
                inner join #linkValueAttributeTypes t on s.[Type] = t.[Key] and s.Tenant = @tenant
                inner join evvitor.Entity e on e.Tenant = @tenant and e.EntityKey = s.EntityKey
                inner join @types x on x.[Value] = e.[Type]
            drop table if exists #linkValues
            create table #linkValues (Tenant nvarchar(50), EntityKey uniqueidentifier, AttributeType nvarchar(255), AttributeLCID int, AttributeValue nvarchar(max))
            insert into #linkValues (Tenant, EntityKey, AttributeType, AttributeLCID, AttributeValue)
            select t.Tenant, t.EntityKey, t.[Type], t.LCID, convert(nvarchar(max), '<ArrayOfLink xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">' + string_agg(
                '<Link '
                + isnull('FileProtocolKey=""' + r.value('@FileProtocolKey', 'nvarchar(255)') + '"" ', '')
                + case
                    when r.value('@FileProtocolKey', 'nvarchar(255)') is null then 'Locator=""https://internal-resource.local/' + replicate('X', len(r.value('@Locator', 'nvarchar(255)'))) + '"" '
                    else isnull('Locator=""' + r.value('@Locator', 'nvarchar(255)') + '"" ', '')
                    end
                + isnull(' MimeType=""' + r.value('@MimeType', 'nvarchar(255)') + '"" ', '')
                + isnull(' Title=""' + evvitor.AnonymizeValue(LCID, r.value('@Title', 'nvarchar(255)')) + '"" ', '')
                + '/>', '')
                + '</ArrayOfLink>')
            from #tmp t
                cross apply t.XmlAttributeValue.nodes('/ArrayOfLink/Link') as x(r)
            group by t.Tenant, t.EntityKey, t.[Type], t.LCID

            update a
            set [Value] = l.AttributeValue
            from evvitor.Attribute a
                inner join #linkValues l on a.Tenant = l.Tenant and a.EntityKey = l.EntityKey and a.[Type] = l.AttributeType and a.LCID = l.AttributeLCID

            drop table if exists #searchDataChanges
            create table #searchDataChanges
            (
                EntityKey   uniqueidentifier,
                Type        nvarchar(255)       collate database_default,
                LCID        int,
                Value       nvarchar(max)       collate database_default
            )
            create nonclustered index IxTmpSearchDataChanges
                on #searchDataChanges ([EntityKey],[Type],[LCID])

            update s
            set [Value] = isnull(a.PlainTextValue, a.[Value])
            output deleted.EntityKey, deleted.Type, deleted.LCID, inserted.Value into #searchDataChanges
            from evvitor.SearchData s
                inner join evvitor.Attribute a on (s.Tenant = a.Tenant and s.EntityKey = a.EntityKey and s.[Type] = a.[Type] and s.LCID = a.LCID and s.Tenant = @tenant)

            --update keywords
            delete c
                from #searchDataChanges c
                inner join evvitor.SearchableAttribute a with (nolock) on (a.Tenant = @tenant and a.AttributeType = c.[Type] and a.KeywordSearchEnabled = 0);

            with TARGET as
            (select
                k.*
            from evvitor.Keywords k
                inner join #searchDataChanges c with (nolock) on k.Tenant = @tenant and k.EntityKey = c.EntityKey and k.Type = c.Type and k.LCID = c.LCID)
            merge into TARGET as t
            using (select @tenant as Tenant, c.EntityKey, c.[Type], c.LCID, w.Word, w.Hits
                from #searchDataChanges c with (nolock)
                cross apply evvitor.SplitKeywords(c.Value, c.LCID) w) as s
            on (t.Tenant = s.Tenant and t.EntityKey = s.EntityKey and t.[Type] = s.[Type] and t.LCID = s.LCID and t.Word = s.Word)
            when matched
                then update set Hits = s.Hits
            when not matched by target
                then insert (Tenant, EntityKey, [Type], LCID, Word, Hits)
                    values (s.Tenant, s.EntityKey, s.[Type], s.LCID, left(s.Word, 50), s.Hits)
            when not matched by source
                then delete;";

        /// <summary>
        /// Preparation batches. PrepareFunctions runs them one by one, because create function and
        /// create view must each be alone in a batch. GetCharCount counts a character as the length
        /// drop after removing it. GetNewId pairs each KeywordsSource word with a new GUID, which a
        /// function cannot generate itself, so AnonymizeValue can order that view by it to pick
        /// random words. AnonymizeValue picks one word more than the input has spaces, for the
        /// given LCID, adding a space before each. 'Jane Doe' has one space and so gets two words.
        /// With no words for that LCID it returns an empty string.
        /// </summary>
        private const string PREPARATION_COMMANDS = @"
            if (exists (select *
                    from information_schema.tables
                    where table_schema = 'evvitor'
                    and  table_name = 'KeywordsSource'))
                select 1
            else
                select 0
            go

            create or alter function evvitor.GetCharCount (@char nchar, @string nvarchar(max))
                returns int as
            begin
                return LEN(@string) - LEN(REPLACE(@string, @char, ''))
            end
            go

            -- This view is required to create random values within a function
            create or alter view evvitor.GetNewId
            as
            select newid() as value, Lcid, Word from evvitor.KeywordsSource
            go

            create or alter function evvitor.AnonymizeValue (@lcid int, @value nvarchar(max))
            returns nvarchar(max) as
            begin
                declare @words int = evvitor.GetCharCount(' ', @value) + 1
                declare @newValue nvarchar(max) = ''

                select top(@words)
                    @newValue = coalesce(@newValue + ' ', '') + Word
                from evvitor.GetNewId i where Lcid = @lcid
                    order by [value]

                return @newvalue
            end
            go";

        /// <summary>
        /// Legacy path, used when evvitor.AnonymizeValue is not available. Each value becomes
        /// random GUID text with dashes turned into spaces. ceiling(len/36) GUIDs are concatenated,
        /// and substring from position 0 keeps len-1 characters. For example, a 50 character value
        /// takes 2 GUIDs (72 characters) and yields 49 characters.
        /// </summary>
        private const string SIMPLE_ANONYMIZE_ATTRIBUTES_COMMAND_TEXT = @"
            update a
            set [Value] = case t.[Value]
                when 'SipAddress' then replicate('X', len(a.[Value])) + '@example.com'
                when 'Email' then replicate('X', len(a.[Value])) + '@example.com'
                when 'PhoneNumber' then '+' + replicate('1', len(a.[Value]))
                when 'FaxNumber' then '+' + replicate('1', len(a.[Value]))
                when 'Html' then '<?xml version=""1.0"" encoding=""utf-8""?><div>' + substring(replace(replicate(newid(), ceiling(len(a.[Value]) / 36.0)), '-', ' '), 0, len(a.[Value])) + '</div>'
                else substring(replace(replicate(newid(), ceiling(len(a.[Value]) / 36.0)), '-', ' '), 0, len(a.[Value]))
            end
            from evvitor.Attribute a
                inner join @attributeTypes t on a.[Type] = t.[Key] and a.Tenant = @tenant
                inner join evvitor.Entity e on e.Tenant = @tenant and e.EntityKey = a.EntityKey
                inner join @types x on x.[Value] = e.[Type]
            where e.OriginKey <> 'a364f30b-a126-4a74-9e1a-1df87f2a6074' or (a.[Type] <> 'application/x-property.Name')
            -- Don't ever change the admin users name.

            update a
            set PlainTextValue = substring(replace(replicate(newid(), ceiling(len(a.[Value]) / 36.0)), '-', ' '), 0, len(a.[Value]))
            from evvitor.Attribute a
                inner join @attributeTypes t on a.Tenant = @tenant and a.[Type] = t.[Key] and t.[Value] = 'Html'
                inner join evvitor.Entity e on e.Tenant = @tenant and e.EntityKey = a.EntityKey
                inner join @types x on x.[Value] = e.[Type]

            declare @linkValues as table(Tenant nvarchar(50), EntityKey uniqueidentifier, AttributeType nvarchar(255), AttributeLCID int, AttributeValue nvarchar(max))
            insert into @linkValues (Tenant, EntityKey, AttributeType, AttributeLCID, AttributeValue)
            select t.Tenant, t.EntityKey, t.[Type], t.LCID, convert(nvarchar(max), '<ArrayOfLink xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">' + string_agg(
                '<Link '
                + isnull('FileProtocolKey=""' + r.value('@FileProtocolKey', 'nvarchar(255)') + '"" ', '')
                + case
                    when r.value('@FileProtocolKey', 'nvarchar(255)') is null then 'Locator=""https://internal-resource.local/' + replicate('X', len(r.value('@Locator', 'nvarchar(255)'))) + '"" '
                    else isnull('Locator=""' + r.value('@Locator', 'nvarchar(255)') + '"" ', '')
                    end
                + isnull(' MimeType=""' + r.value('@MimeType', 'nvarchar(255)') + '"" ', '')
                + isnull(' Title=""' + substring(replace(replicate(newid(), ceiling(len(r.value('@Title', 'nvarchar(255)')) / 36.0)), '-', ' '), 0, len(r.value('@Title', 'nvarchar(255)'))) + '"" ', '')
                + '/>', '')
                + '</ArrayOfLink>')
            from (
                    select convert(xml, s.[Value]) as XmlAttributeValue, s.*
                    from evvitor.Attribute s
                    inner join @linkValueAttributeTypes t on s.[Type] = t.[Key] and s.Tenant = @tenant
                    inner join evvitor.Entity e on e.Tenant = @tenant and e.EntityKey = s.EntityKey
                    inner join @types x on x.[Value] = e.[Type]
                ) t
                cross apply t.XmlAttributeValue.nodes('/ArrayOfLink/Link') as x(r)
            group by t.Tenant, t.EntityKey, t.[Type], t.LCID

            update a
            set [Value] = l.AttributeValue
            from evvitor.Attribute a
                inner join @linkValues l on a.Tenant = l.Tenant and a.EntityKey = l.EntityKey and a.[Type] = l.AttributeType and a.LCID = l.AttributeLCID

            create table #searchDataChanges
            (
                EntityKey   uniqueidentifier,
                Type        nvarchar(255)       collate database_default,
                LCID        int,
                Value       nvarchar(max)       collate database_default
            )
            create nonclustered index IxTmpSearchDataChanges
                on #searchDataChanges ([EntityKey],[Type],[LCID])

            update s
            set [Value] = isnull(a.PlainTextValue, a.[Value])
            output deleted.EntityKey, deleted.Type, deleted.LCID, inserted.Value into #searchDataChanges
            from evvitor.SearchData s
                inner join evvitor.Attribute a on (s.Tenant = a.Tenant and s.EntityKey = a.EntityKey and s.[Type] = a.[Type] and s.LCID = a.LCID and s.Tenant = @tenant)

            --update keywords
            delete c
                from #searchDataChanges c
                inner join evvitor.SearchableAttribute a with (nolock) on (a.Tenant = @tenant and a.AttributeType = c.[Type] and a.KeywordSearchEnabled = 0);

            with TARGET as
            (select
                k.*
            from evvitor.Keywords k
                inner join #searchDataChanges c with (nolock) on k.Tenant = @tenant and k.EntityKey = c.EntityKey and k.Type = c.Type and k.LCID = c.LCID)
            merge into TARGET as t
            using (select @tenant as Tenant, c.EntityKey, c.[Type], c.LCID, w.Word, w.Hits
                from #searchDataChanges c with (nolock)
                cross apply evvitor.SplitKeywords(c.Value, c.LCID) w) as s
            on (t.Tenant = s.Tenant and t.EntityKey = s.EntityKey and t.[Type] = s.[Type] and t.LCID = s.LCID and t.Word = s.Word)
            when matched
                then update set Hits = s.Hits
            when not matched by target
                then insert (Tenant, EntityKey, [Type], LCID, Word, Hits)
                    values (s.Tenant, s.EntityKey, s.[Type], s.LCID, left(s.Word, 50), s.Hits)
            when not matched by source
                then delete;";

        #endregion Constants

        /// <summary>
        /// Checked together with the availability of evvitor.AnonymizeValue; both must hold for
        /// AnonymizeCustomizations to run its script.
        /// </summary>
        private readonly bool _anonymizeCustomizations;
        /// <summary>
        /// Entity types from the EntityTypes setting. When it is null or empty, AnonymizeAttributes
        /// derives the type set from the rule set and the method instead.
        /// </summary>
        private readonly HashSet<string> _entityTypes;
        /// <summary>
        /// Types removed from the attribute step's set, whether that set came from EntityTypes or
        /// was derived.
        /// </summary>
        private readonly HashSet<string> _excludeEntityTypes;
        /// <summary>
        /// When true, AnonymizeAttributes returns at once, so attribute values, link values, search
        /// data and keywords keep their content.
        /// </summary>
        private readonly bool _keepAttributes;
        /// <summary>
        /// When true, only the file script is skipped; the sample table is still created and
        /// dropped.
        /// </summary>
        private readonly bool _keepFiles;
        /// <summary>
        /// Seconds given to CommandTimeout on every command this class creates.
        /// </summary>
        private readonly int _queryTimeout;
        /// <summary>
        /// When true, every step still runs, and the transaction is then rolled back. This also
        /// undoes the functions and view created by PrepareFunctions and the sample table.
        /// </summary>
        private readonly bool _simulate;

        #region Constructors

        /// <summary>
        /// A missing key leaves a flag false or a type set null; QueryTimeout falls back to 3600
        /// seconds, that is one hour.
        /// </summary>
        public Anonymize(OperationSetting settings)
        {
            _queryTimeout = settings.TryGetValue("QueryTimeout", out KeyValueSetting value) ? value.ValueToInt() : 3600;
            _keepAttributes = settings.TryGetValue("KeepAttributes", out value) && value.ValueToBool();
            _keepFiles = settings.TryGetValue("KeepFiles", out value) && value.ValueToBool();
            _simulate = settings.TryGetValue("Simulate", out value) && value.ValueToBool();

            _anonymizeCustomizations = false;
            _entityTypes = settings.TryGetValue("EntityTypes", out value) ? value.SplitValueToHashSet() : null;
            _excludeEntityTypes = settings.TryGetValue("ExcludeEntityTypes", out value) ? value.SplitValueToHashSet() : null;
        }

        #endregion Constructors

        #region Methods

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            // Only an application layer storage carries the context and connection string this
            // operation needs.
            if (!(storage is ApplicationLayerStorage solutionStorage))
            {
                return false;
            }

            if (!solutionStorage.Context.IsValid)
            {
                return false;
            }

            // The stored connection string is split into key/value pairs. Pairs whose key starts
            // with the case-sensitive prefix 'common' are removed before the string is rebuilt for
            // SqlConnection.
            var parameters = CommonUtility.ParseConnectionString(solutionStorage.Context.StorageConnectionString);
            var connectionString = CommonUtility.BuildConnectionString(parameters.Where(x => !x.Key.StartsWith("common")).ToDictionary(x => x.Key, x => x.Value));
            // The context key is the tenant value that every script receives as @tenant.
            var key = solutionStorage.Context.Key;
            return AnonymizeStorage(solutionStorage.Context, connectionString, key, options);
        }

        /// <summary>
        /// Adds an evvitor.KeyValueList table parameter. SqlClient rejects a record enumeration
        /// that yields no rows, so an empty sequence is sent as null. The server then receives an
        /// empty table, and joins against it match nothing.
        /// </summary>
        private void AddAttributeTypes(SqlCommand command, IEnumerable<IAttributeType> attributeTypes, string parameterName)
        {
            SqlParameter typesParameter = new SqlParameter
            {
                ParameterName = parameterName,
                SqlDbType = SqlDbType.Structured,
                TypeName = "evvitor.KeyValueList",
                Value = attributeTypes.IsEmpty() ? null : new AttributeTypesMapper(attributeTypes)
            };

            // The parameter name must match the one the script declares, for example
            // '@attributeTypes'.
            command.Parameters.Add(typesParameter);
        }

        private void AddStrings(SqlCommand command, IEnumerable<string> strings, string parameterName)
        {
            // The same rule as AddAttributeTypes: an empty sequence is sent as null. The rows
            // match evvitor.StringList, which has a single Value column.
            SqlParameter typesParameter = new SqlParameter
            {
                ParameterName = parameterName,
                SqlDbType = SqlDbType.Structured,
                TypeName = "evvitor.StringList",
                Value = strings.IsEmpty() ? null : new StringsMapper(strings)
            };

            command.Parameters.Add(typesParameter);
        }

        /// <summary>
        /// Rewrites attribute values one entity type at a time. The attribute type set covers the
        /// text-like data types plus the Name application attribute, and the link set covers
        /// LinksValue types. Both are sent unchanged with every per-type command.
        /// </summary>
        private void AnonymizeAttributes(IContext context, string key, SqlConnection connection, SqlTransaction transaction, bool useAnonymizeFunction, ConverterOptions options)
        {
            if (_keepAttributes)
            {
                return;
            }

            HashSet<string> types = _entityTypes;
            // Without explicit EntityTypes the set is built from the configuration.
            if (types.IsEmpty())
            {
                // Built first, because the diagram query that follows filters diagram mappings on
                // this set, so only diagrams keyed by business element types are considered.
                types = context.RuleSet.OrderedElementTypes
                    .Where(x => x.FacetType.Kind.In(FacetTypeKind.Business))
                    .Select(x => x.PrimaryMapping.EntityTypeString)
                    .ToHashSet();

                // Add types of items used in Diagrams repository
                types.UnionWith(context.Method.ItemTypes.Values
                    .Where(x => x.OrderedDiagramMappings.Where(a => a.DiagramKey.In(types)).SelectMany(y => y.OrderedShapes).Any(y => y.IsStructureBuilding))
                    .Select(x => x.Key));

                // Add types of items used in Evvitor Documents repository
                types.Add("OTX_EvvitorDocument");

                // Add types of items used in Admin repository
                types.Add("OTX_PERMISSION_CONTROL");
                // Indexes the facet types by name, so this branch expects the rule set to contain
                // a 'SystemTasks' facet type.
                types.UnionWith(context.RuleSet.FacetTypes["SystemTasks"].ElementTypesByPrimaryType.Select(x => x.Key));
            }

            // Remove unintended item types
            types.ExceptWith(_excludeEntityTypes.CheckNull());

            // Get all attribute types except notes, links and references
            HashSet<IAttributeType> attributeTypes = context.Method.AttributeTypes.Values
                .Where(x => x.DataType.In(
                    AttributeDataType.SingleLineText,
                    AttributeDataType.MultiLineText,
                    AttributeDataType.Html,
                    AttributeDataType.Email,
                    AttributeDataType.PhoneNumber,
                    AttributeDataType.FaxNumber,
                    AttributeDataType.SipAddress,
                    AttributeDataType.SkypeName,
                    AttributeDataType.MaskedText,
                    AttributeDataType.SearchQuery))
                .ToHashSet();

            // The Name property comes from the storage's application attribute mappings, not from
            // context.Method. If that mapping is absent, Name values are left unchanged.
            if (StorageAttributes.ApplicationAttributeTypeMappings.TryGetValue("application/x-property.Name", out ApplicationAttributeType nameAttributeType))
            {
                attributeTypes.Add(nameAttributeType);
            }

            // Get only link attribute types
            IEnumerable<IAttributeType> linkValueAttributeTypes = context.Method.AttributeTypes.Values
                .Where(x => x.DataType == AttributeDataType.LinksValue);

            // Run specific commands to anonymize values of certain tables
            string commandText = useAnonymizeFunction ? ENHANCED_ANONYMIZE_ATTRIBUTES_COMMAND_TEXT : SIMPLE_ANONYMIZE_ATTRIBUTES_COMMAND_TEXT;
            // The script text is logged once, escaped for XML, not once per type.
            options.EventLog.LogVerbose(0, "Execute command: {0}", commandText.EscapeXmlText());
            // Index starts at 1 for the progress message, so the third of twelve types logs
            // 'Execute command for type 3/12'.
            foreach ((string type, int index) in types.Select((x, i) => (x, i + 1)))
            {
                options.EventLog.LogInformation(0, $"Execute command for type {index}/{types.Count} ('{type}')");

                // All per-type commands share the connection and transaction, so a failure on a
                // later type also undoes the changes already made for earlier types.
                using (var command = new SqlCommand(commandText, connection, transaction))
                {
                    command.CommandTimeout = _queryTimeout;
                    command.Parameters.AddWithValue("@tenant", key);
                    // The DataType names in these rows select the replacement. For Html, the
                    // enhanced script then sets PlainTextValue to the text between the 43
                    // character '<?xml ...?><div>' prefix and '</div>'. A 59 character value gives
                    // substring from position 44 with length 59 - 49 = 10.
                    AddAttributeTypes(command, attributeTypes, "@attributeTypes");
                    // Link attributes whose XML has no /ArrayOfLink/Link node produce no rebuilt
                    // row and keep their value. In rebuilt links a locator without FileProtocolKey
                    // becomes a placeholder URL with one X per original character. Links with a
                    // FileProtocolKey keep their locator, and titles are anonymized.
                    AddAttributeTypes(command, linkValueAttributeTypes, "@linkValueAttributeTypes");
                    // A one-element sequence, so @types holds only the current type.
                    AddStrings(command, StorageUtility.YieldThis(type), "@types");
                    // After the attribute updates, the script copies plain text, or the value,
                    // into every matching SearchData row of the tenant, not only rows of this
                    // type. It records the changes and drops those whose attribute type has
                    // keyword search disabled. It then merges evvitor.Keywords for the remaining
                    // entries: existing words get new hit counts, new words are inserted cut to 50
                    // characters, and words no longer produced for those entries are deleted.
                    command.ExecuteNonQuery();
                }
            }
        }

        private void AnonymizeContent(string commandText, string key, SqlConnection connection, SqlTransaction transaction, ConverterOptions options)
        {
            using (var command = new SqlCommand(commandText, connection, transaction))
            {
                command.CommandTimeout = _queryTimeout;
                command.Parameters.AddWithValue("@tenant", key);
                options.EventLog.LogVerbose(0, "Execute command: {0}", commandText.EscapeXmlText());
                command.ExecuteNonQuery();
            }
        }

        private void AnonymizeCustomizations(IContext context, string key, SqlConnection connection, SqlTransaction transaction, bool useAnonymizeFunction, ConverterOptions options)
        {
            // Runs only when enabled and when evvitor.AnonymizeValue exists, because the
            // customization script calls that function in every update.
            if (!_anonymizeCustomizations || !useAnonymizeFunction)
            {
                return;
            }

            // Casts the method to the concrete Method class to reach OrderedItemTypes. Item types
            // whose base type is the create-attribute base are handled by the second part of the
            // script.
            IEnumerable<string> createAttributeCustomizationTypes = (context.Method as FrameworkServices.Configuration.Method.Method).OrderedItemTypes
                .Where(x => x.BaseType == "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_BASE")
                .Select(x => x.Key);
            // Customization element types minus the create-attribute ones, so the generic update
            // and the create-attribute update do not touch the same entity type.
            HashSet<string> customizationTypes = context.RuleSet.FacetTypes["Customizations"].OrderedElementTypes.Select(x => x.PrimaryMapping.EntityTypeString)
                .Except(createAttributeCustomizationTypes)
                .ToHashSet();
            IEnumerable<string> customSelectionValueTypes = "OTX_CUSTOMIZATION_CREATE_SELECTIONVALUE".YieldThis();
            HashSet<IAttributeType> customizationAttributeTypes = context.Method.AttributeTypes.Values
                .Where(x => x.Key.In("AT_ID", "AT_NAME")).ToHashSet();
            // Create-attribute customizations also anonymize the description and tooltip
            // attributes, while generic customizations only change AT_ID and AT_NAME.
            HashSet<IAttributeType> attributeCustomizationAttributeTypes = context.Method.AttributeTypes.Values
                .Where(x => x.Key.In("AT_ID", "AT_NAME", "AT_DESC", "ATX_ATTRIBUTE_TOOLTIP")).ToHashSet();
            HashSet<IAttributeType> customSelectionValueAttributeTypes = context.Method.AttributeTypes.Values
                .Where(x => x.Key.In("AT_ID", "AT_NAME")).ToHashSet();

            using (var command = new SqlCommand(ANONYMIZE_CUSTOMIZATIONS_COMMAND_TEXT, connection, transaction))
            {
                command.CommandTimeout = _queryTimeout;
                command.Parameters.AddWithValue("@tenant", key);
                AddAttributeTypes(command, customizationAttributeTypes, "@customizationAttributeTypes");
                AddAttributeTypes(command, attributeCustomizationAttributeTypes, "@attributeCustomizationAttributeTypes");
                AddAttributeTypes(command, customSelectionValueAttributeTypes, "@customSelectionValueAttributeTypes");
                AddStrings(command, createAttributeCustomizationTypes, "@createAttributeCustomizations");
                AddStrings(command, customizationTypes, "@customizations");
                AddStrings(command, customSelectionValueTypes, "@customSelectionValues");

                // Logs the script once before running it in the shared transaction.
                options.EventLog.LogVerbose(0, "Execute command: {0}", command.CommandText.EscapeXmlText());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Opens its own connection and runs every step in one transaction. The order is fixed:
        /// PrepareFunctions decides the script variant first, and the sample rows exist before the
        /// file step reads them. The sample table is dropped last, inside the same transaction.
        /// </summary>
        private bool AnonymizeStorage(IContext context, string connectionString, string key, ConverterOptions options)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();

                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    try
                    {
                        // Its create statements run inside this transaction, so a rollback also
                        // removes them.
                        bool useAnonymizeFunction = PrepareFunctions(connection, transaction, options);
                        if (useAnonymizeFunction)
                        {
                            options.EventLog.LogInformation(0, "Using new functions for anonymization");
                        }
                        else
                        {
                            options.EventLog.LogInformation(0, "Using legacy anonymization");
                        }

                        CreateSampleFiles(connection, transaction, options);
                        options.EventLog.LogInformation(0, "Sample files created");

                        // Search query entities are deleted before the attribute step rewrites the
                        // remaining entities.
                        DropSearchQueries(connection, transaction, key, options);
                        options.EventLog.LogInformation(0, "Dropped old search queries");

                        AnonymizeContent(DELETE_ALL_RENDERINGS_COMMAND_TEXT, key, connection, transaction, options);
                        options.EventLog.LogInformation(0, "Dropped all rendered diagram graphics");

                        AnonymizeAttributes(context, key, connection, transaction, useAnonymizeFunction, options);
                        options.EventLog.LogInformation(0, "Anonymized all attributes");

                        // Returns without doing anything unless customizations are enabled and the
                        // enhanced function is available.
                        AnonymizeCustomizations(context, key, connection, transaction, useAnonymizeFunction, options);

                        if (!_keepFiles)
                        {
                            AnonymizeContent(ANONYMIZE_FILES_COMMAND_TEXT, key, connection, transaction, options);
                            options.EventLog.LogInformation(0, "Anonymized files");
                        }

                        DropSampleFiles(connection, transaction, options);
                        options.EventLog.LogInformation(0, "Dropped sample files");

                        // A simulated run rolls back and still returns true, so the caller sees
                        // the same result as a committed run.
                        if (_simulate)
                        {
                            transaction.Rollback();
                        }
                        else
                        {
                            transaction.Commit();
                        }

                        return true;
                    }
                    catch (SqlException sqlError)
                    {
                        transaction.Rollback();
                        options.EventLog.LogError(0, "Rolled back all changes!");
                        // Passes the SqlException's ErrorCode as the event id and logs at error
                        // level.
                        options.EventLog.LogException(sqlError, sqlError.ErrorCode, "Error on anonymizing Evvitor storage.", System.Diagnostics.TraceEventType.Error, false);

                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// AddWithValue infers the parameter types from the values: nvarchar for the strings and
        /// varbinary for the byte array.
        /// </summary>
        private void CreateSampleFile(SqlConnection connection, SqlTransaction transaction, string extension, string mimeType, byte[] data, ConverterOptions options)
        {
            // One row per sample. The extension must match evvitor.[File].Extension exactly, with
            // no dot, for the file step to use it.
            using (var command = new SqlCommand(@"INSERT [dbo].[SampleFiles] ([Extension], [MimeType], [Data]) VALUES (@extension, @mimeType, @data)", connection, transaction))
            {
                command.CommandTimeout = _queryTimeout;
                command.Parameters.AddWithValue("@extension", extension);
                command.Parameters.AddWithValue("@mimeType", mimeType);
                command.Parameters.AddWithValue("@data", data);
                options.EventLog.LogVerbose(0, "Execute command: {0}", command.CommandText.EscapeXmlText());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Inserts fifteen samples, one per extension, each with data from a bundled resource and a
        /// MIME type looked up by extension. Files with any other extension, apart from syex and
        /// sytx, are deleted by the file step.
        /// </summary>
        private void CreateSampleFiles(SqlConnection connection, SqlTransaction transaction, ConverterOptions options)
        {
            // Must run before the inserts, because it also truncates the table.
            using (var command = new SqlCommand(CREATE_SAMPLE_FILES_TABLE_COMMAND_TEXT, connection, transaction))
            {
                command.CommandTimeout = _queryTimeout;
                options.EventLog.LogVerbose(0, "Execute command: {0}", command.CommandText.EscapeXmlText());
                command.ExecuteNonQuery();
            }

            CreateSampleFile(connection, transaction, "bmp", MimeTypeUtility.GetMIMEType("bmp"), Resources.SampleLorem_bmp, options);
            CreateSampleFile(connection, transaction, "doc", MimeTypeUtility.GetMIMEType("doc"), Resources.SampleLorem_doc, options);
            CreateSampleFile(connection, transaction, "docx", MimeTypeUtility.GetMIMEType("docx"), Resources.SampleLorem_docx, options);
            CreateSampleFile(connection, transaction, "dot", MimeTypeUtility.GetMIMEType("dot"), Resources.SampleLorem_dot, options);
            CreateSampleFile(connection, transaction, "dotx", MimeTypeUtility.GetMIMEType("dotx"), Resources.SampleLorem_dotx, options);
            CreateSampleFile(connection, transaction, "gif", MimeTypeUtility.GetMIMEType("gif"), Resources.SampleLorem_gif, options);
            CreateSampleFile(connection, transaction, "jpg", MimeTypeUtility.GetMIMEType("jpg"), Resources.SampleLorem_jpg, options);
            CreateSampleFile(connection, transaction, "pdf", MimeTypeUtility.GetMIMEType("pdf"), Resources.SampleLorem_pdf, options);
            CreateSampleFile(connection, transaction, "png", MimeTypeUtility.GetMIMEType("png"), Resources.SampleLorem_png, options);
            CreateSampleFile(connection, transaction, "ppt", MimeTypeUtility.GetMIMEType("ppt"), Resources.SampleLorem_ppt, options);
            CreateSampleFile(connection, transaction, "pptx", MimeTypeUtility.GetMIMEType("pptx"), Resources.SampleLorem_pptx, options);
            CreateSampleFile(connection, transaction, "rtf", MimeTypeUtility.GetMIMEType("rtf"), Resources.SampleLorem_rtf, options);
            CreateSampleFile(connection, transaction, "xls", MimeTypeUtility.GetMIMEType("xls"), Resources.SampleLorem_xls, options);
            CreateSampleFile(connection, transaction, "xlsx", MimeTypeUtility.GetMIMEType("xlsx"), Resources.SampleLorem_xlsx, options);
            CreateSampleFile(connection, transaction, "zip", MimeTypeUtility.GetMIMEType("zip"), Resources.SampleLorem_zip, options);
        }

        private void DropSampleFiles(SqlConnection connection, SqlTransaction transaction, ConverterOptions options)
        {
            using (var command = new SqlCommand(DROP_SAMPLE_FILES_TABLE_COMMAND_TEXT, connection, transaction))
            {
                command.CommandTimeout = _queryTimeout;
                options.EventLog.LogVerbose(0, "Execute command: {0}", command.CommandText.EscapeXmlText());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the tenant's entities of type OTX_SYSSETTING_SEARCH_QUERY by passing their keys
        /// to evvitor.DeleteEntities.
        /// </summary>
        private void DropSearchQueries(SqlConnection connection, SqlTransaction transaction, string key, ConverterOptions options)
        {
            using (var command = new SqlCommand(DROP_SEARCHQUERIES_COMMAND, connection, transaction))
            {
                command.CommandTimeout = _queryTimeout;
                command.Parameters.AddWithValue("@tenant", key);
                options.EventLog.LogVerbose(0, "Execute command: {0}", command.CommandText.EscapeXmlText());
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns whether the enhanced script can be used. The text is split wherever 'go', 'GO'
        /// or 'Go' occurs, not only on separate lines, so the preparation SQL must not contain
        /// those letters inside other words. Empty pieces between separators are dropped.
        /// </summary>
        private bool PrepareFunctions(SqlConnection connection, SqlTransaction transaction, ConverterOptions options)
        {
            foreach (string commandText in PREPARATION_COMMANDS.Split(new string[] { "go", "GO", "Go" }, StringSplitOptions.RemoveEmptyEntries))
            {
                using (var command = new SqlCommand(commandText, connection, transaction))
                {
                    command.CommandTimeout = _queryTimeout;
                    options.EventLog.LogVerbose(0, "Execute command: {0}", command.CommandText.EscapeXmlText());
                    // Only the first batch returns a value: an int that is 1 if
                    // evvitor.KeywordsSource exists and 0 if not. The create batches return null
                    // and do not end the loop.
                    var returnValue = command.ExecuteScalar();
                    // ExecuteScalar returns an int only for the existence check; the create
                    // batches return null and pass this test.
                    if (returnValue is int val)
                    {
                        if (val == 0)
                        {
                            // Without KeywordsSource the view and AnonymizeValue cannot be
                            // created, so the loop stops before them and the caller uses the
                            // legacy script, which does not need evvitor.AnonymizeValue.
                            return false;
                        }
                    }
                }
            }

            // Reached when KeywordsSource exists and every batch, including the AnonymizeValue
            // definition, has run.
            return true;
        }

        #endregion Methods

        #region Classes

        /// <summary>
        /// Sends attribute types as evvitor.KeyValueList rows. Key is the attribute type key and
        /// Value is the DataType enum name, which the scripts compare against names such as 'Email'
        /// and 'Html'. Rows are produced lazily when the command runs.
        /// </summary>
        private class AttributeTypesMapper : IEnumerable<SqlDataRecord>
        {
            #region Constructors

            public AttributeTypesMapper(IEnumerable<IAttributeType> attributeTypes) => _attributeTypes = attributeTypes;

            #endregion Constructors

            #region Fields

            private readonly IEnumerable<IAttributeType> _attributeTypes;

            #endregion Fields

            #region Methods

            public IEnumerator<SqlDataRecord> GetEnumerator()
            {
                return Enumerate();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return Enumerate();
            }

            /// <summary>
            /// An iterator: the null check and the record building run only when SqlClient
            /// enumerates the parameter during ExecuteNonQuery, not when the mapper is created.
            /// </summary>
            private IEnumerator<SqlDataRecord> Enumerate()
            {
                if (_attributeTypes == null)
                {
                    yield break;
                }

                // Column order and sizes must match evvitor.KeyValueList: an nvarchar(255) key and
                // an nvarchar(max) value (-1 means max).
                var metadata = new[] {
                    new SqlMetaData("Key", SqlDbType.NVarChar, 255),
                    new SqlMetaData("Value", SqlDbType.NVarChar, -1)
                };

                // Yields one row per attribute type; an empty source yields no rows, which
                // AddAttributeTypes avoids by sending null.
                foreach (var row in _attributeTypes)
                {
                    var record = new SqlDataRecord(metadata);
                    record.SetString(0, row.Key);
                    // Interpolating the DataType enum gives its name, so AttributeDataType.Email
                    // becomes 'Email', matching the case labels in the scripts.
                    record.SetString(1, $"{row.DataType}");

                    yield return record;
                }
            }

            #endregion Methods
        }

        /// <summary>
        /// Sends strings as evvitor.StringList rows, produced lazily when the command runs.
        /// </summary>
        private class StringsMapper : IEnumerable<SqlDataRecord>
        {
            #region Constructors

            public StringsMapper(IEnumerable<string> source) => _source = source;

            #endregion Constructors

            #region Fields

            private readonly IEnumerable<string> _source;

            #endregion Fields

            #region Methods

            public IEnumerator<SqlDataRecord> GetEnumerator()
            {
                return Enumerate();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return Enumerate();
            }

            /// <summary>
            /// Like the attribute mapper, it builds records only when the command runs.
            /// </summary>
            private IEnumerator<SqlDataRecord> Enumerate()
            {
                if (_source == null)
                {
                    yield break;
                }

                // A single nvarchar(max) column, matching evvitor.StringList.
                var metadata = new[] {
                    new SqlMetaData("Value", SqlDbType.NVarChar, -1)
                };

                // Yields one record per string, in source order.
                foreach (var row in _source)
                {
                    var record = new SqlDataRecord(metadata);
                    record.SetString(0, row);
                    yield return record;
                }
            }

            #endregion Methods
        }

        #endregion Classes
    }
}
