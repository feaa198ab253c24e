/*
 * Sets one attribute to a fixed value on every entity matched by entity type, type string and/or
 * current source values, optionally limited to cultures given by LCID. The constructor reads and
 * checks these settings. Run first tries the stored procedure Evvitor.UpdateAttributeValues when
 * the storage supports it, and otherwise, or after a logged exception, runs an EntityQuery and
 * writes the attributes one by one inside DisableCreateAttributes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class UpdateAttributeValues : CustomStorageOperationBase
    {
        private readonly string _attributeType;
        private readonly string _attributeValue;
        private readonly HashSet<int> _cultures;
        private readonly HashSet<string> _entityTypes;
        private readonly HashSet<string> _entityTypeStrings;
        private readonly HashSet<string> _sourceAttributeValues;

        /// <summary>
        /// AttributeType and AttributeValue are required, and at least one of EntityTypes,
        /// EntityTypeStrings or SourceAttributeValues must be non-empty. Cultures is optional and
        /// parsed as integers. If the method knows the attribute type, its data type must be one of
        /// the text-like types listed. An attribute type the method does not know is accepted
        /// without this check.
        /// </summary>
        public UpdateAttributeValues(IContext context, OperationSetting settings)
        {
            KeyValueSetting setting;

            if (!settings.TryGetValue("AttributeType", out setting))
            {
                throw new ArgumentException(
                    "The converter UpdateAttributeValues was called with missing setting: AttributeType");
            }

            this._attributeType = setting.Value;

            if (!settings.TryGetValue("AttributeValue", out setting))
            {
                throw new ArgumentException(
                    "The converter UpdateAttributeValues was called with missing setting: AttributeValue");
            }

            this._attributeValue = setting.Value;

            // Each filter setting that is not given stays null rather than becoming an empty set.
            this._entityTypes = settings.TryGetValue("EntityTypes", out setting) ? setting.SplitValueToHashSet() : null;

            this._entityTypeStrings = settings.TryGetValue("EntityTypeStrings", out setting)
                                          ? setting.SplitValueToHashSet()
                                          : null;

            this._sourceAttributeValues = settings.TryGetValue("SourceAttributeValues", out setting)
                                              ? setting.SplitValueToHashSet()
                                              : null;

            this._cultures = settings.TryGetValue("Cultures", out setting) ? setting.GetValues<int>().ToHashSet() : null;

            if (this._entityTypes.IsEmpty() && this._entityTypeStrings.IsEmpty()
                && this._sourceAttributeValues.IsEmpty())
            {
                throw new ArgumentException(
                    "The converter UpdateAttributeValues was called with missing settings. Either"
                    + " EntityType, EntityTypeString or SourceAttributeValues needs to be specified.");
            }

            var accceptedTypes = new[]
                                     {
                                         AttributeDataType.Email, AttributeDataType.FaxNumber,
                                         AttributeDataType.MultiLineText, AttributeDataType.PhoneNumber,
                                         AttributeDataType.SelectionValue, AttributeDataType.SingleLineText,
                                         AttributeDataType.SipAddress, AttributeDataType.SkypeName
                                     };

            IAttributeType attributeType;
            if (context.Method.TryGetAttributeType(this._attributeType, out attributeType))
            {
                if (!attributeType.DataType.In(accceptedTypes))
                {
                    throw new ArgumentException(
                        $"The converter {nameof(UpdateAttributeValues)} was called for an invalid attribute datatype: {attributeType.DataType}. Supported types are: {string.Join(", ", accceptedTypes)}");
                }
            }
        }

        #region Public Methods and Operators

        public override bool Run(IStorage storage, ConverterOptions options)
        {
            try
            {
                if (storage.SupportsCommand<IExecuteStoredProcedureCommand>())
                {
                    // All filter sets go to the procedure through CheckNull.
                    ExecuteStoredProcedureCommand command = new ExecuteStoredProcedureCommand("Evvitor.UpdateAttributeValues");
                    command.Parameters.Add("@AttributeType", this._attributeType);
                    command.Parameters.Add("@AttributeValue", this._attributeValue);
                    command.Parameters.Add("@EntityTypes", this._entityTypes.CheckNull());
                    command.Parameters.Add("@EntityTypeStrings", this._entityTypeStrings.CheckNull());
                    command.Parameters.Add("@SourceAttributeValues", this._sourceAttributeValues.CheckNull());
                    command.Parameters.Add("@cultures", this._cultures.CheckNull());

                    // True needs both a successful execution and at least one changed entity. Zero
                    // changes returns false without running the fallback.
                    return storage.Execute(command) && command.ChangedEntitiesCount > 0;
                }
            }
            catch (Exception ex)
            {
                // The exception is always written to the general log, and also to the converter
                // event log when options supplies one. Execution then continues into the fallback.
                LoggingUtility.LogException(ex);

                var eventLog = options?.EventLog;
                if (eventLog != null)
                {
                    LoggingUtility.LogException(eventLog, ex);
                }
            }

            using (storage.DisableCreateAttributes())
            {
                return FallBackImplementation(storage);
            }
        }

        private bool FallBackImplementation(IStorage storage)
        {
            // Entity type names are turned into CLR types through MethodHelper.
            IEnumerable<Type> entityTypes = this._entityTypes?.Select(x => MethodHelper.GetEntityTypeFromName(x));
            // If no cultures are configured, only the invariant culture is used. Example: Cultures
            // "1031,1033" gives two CultureInfo objects.
            IEnumerable<System.Globalization.CultureInfo> cultures =
                    this._cultures.CheckNull().DefaultIfEmpty(System.Globalization.CultureInfo.InvariantCulture.LCID).Select(
                        x => System.Globalization.CultureInfo.GetCultureInfo(x));

            SearchArgsFilterMode sourceValuesFilterMode =
                        this._sourceAttributeValues.IsEmpty() ? SearchArgsFilterMode.Ignore : SearchArgsFilterMode.Include;

            // The attribute type, cultures and the "*" value pattern are passed only when source
            // values are set, so that the query filters on the attribute. Each other filter is
            // switched to Include only when its set has entries.
            var updateAttributeValuesQuery = new EntityQuery(
                entityTypes, null, this._entityTypeStrings,
                this._sourceAttributeValues.IsNotEmpty() ? StorageUtility.YieldThis(this._attributeType) : null,
                this._sourceAttributeValues.IsNotEmpty() ? cultures : null,
                this._sourceAttributeValues.IsNotEmpty() ? "*" : null,
                null,
                null,
                LastVersionStrategy.DetectFromRole,
                entityTypes.IsEmpty() ? SearchArgsFilterMode.Ignore : SearchArgsFilterMode.Include,
                SearchArgsFilterMode.Ignore,
                this._entityTypeStrings.IsEmpty() ? SearchArgsFilterMode.Ignore : SearchArgsFilterMode.Include,
                sourceValuesFilterMode,
                sourceValuesFilterMode,
                sourceValuesFilterMode,
                null,
                PermissionType.OpenElement);

            if (!storage.Execute(updateAttributeValuesQuery))
            {
                return false;
            }

            foreach (var entity in updateAttributeValuesQuery.SearchResult)
            {
                // Keyed by LCID so that each requested culture can be looked up in a single step.
                var attributesByCulture =
                            entity.GetAttributes(StorageUtility.YieldThis(this._attributeType), cultures).ToDictionary(
                                x => x.Culture.LCID);

                foreach (var culture in cultures)
                {
                    IAttribute attribute;
                    if (attributesByCulture.TryGetValue(culture.LCID, out attribute))
                    {
                        // An existing attribute is overwritten when no source values are set, or
                        // when its current value is one of them. Example: with sources {A}, a 1031
                        // value A is changed while a 1033 value B is kept.
                        if (this._sourceAttributeValues.IsEmpty()
                            || attribute.Value.In<object>(this._sourceAttributeValues))
                        {
                            attribute.Value = this._attributeValue;
                            continue;
                        }
                    }

                    // When source values are set, a culture without a matching value is skipped.
                    // When none are set, the attribute is written through the entity even if it
                    // did not exist.
                    if (this._sourceAttributeValues.IsEmpty())
                    {
                        entity.SetAttributeValue(this._attributeType, culture, this._attributeValue);
                    }
                }
            }

            // True means the query matched at least one entity, whether or not any value changed.
            return updateAttributeValuesQuery.SearchResult.IsNotEmpty();
        }

        #endregion
    }
}
