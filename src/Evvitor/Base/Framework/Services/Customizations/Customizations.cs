/*
 * Turns a configuration entity that describes a custom attribute into live configuration. It
 * creates an attribute type, references on each valid element type's mappings and on the edit
 * dialog, group items in the named view groups, and, on request, a search entry, filter bar
 * entries and a reporting field. Configure in the abstract base runs these steps in a fixed order.
 * Each subclass passes its TYPE constant to a base constructor and supplies the data type, and may
 * override the default text length, the filter implementation or hooks that set default values or
 * item flags. An exception at any step is logged and reported as false.
 */
namespace Evvitor.Base.Framework.Services.Customizations
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using Evvitor.Base.Framework.Method;
    using FrameworkServices.Configuration;
    using FrameworkServices.Configuration.Localization;
    using FrameworkServices.Configuration.Method;
    using FrameworkServices.Configuration.Rules;
    using FrameworkServices.Utilities;
    using ContextService;
    using Utilities;

    /// <summary>
    /// Configure runs every step while the subclasses only bind an entity type and fill in the
    /// abstract and virtual members; nothing done before a failing step is undone.
    /// </summary>
    public abstract class CreateAttributeCustomizationBase : ConfigCustomizationBase
    {
        #region Private Members

        /// <summary>
        /// Set once by the subclass constructor; Configure rejects any entity whose Type differs
        /// from it, compared ordinal and case-insensitively.
        /// </summary>
        private readonly string _configurationEntityType;

        #endregion


        #region Protected Members

        /// <summary>
        /// Gives the data type passed to CreateAttribute; every subclass here returns a fixed value
        /// and ignores both arguments.
        /// </summary>
        protected abstract AttributeDataType GetAttributeDataType(IContext context, IEntity entity);

        #endregion


        #region Constructor

        protected CreateAttributeCustomizationBase(string configurationEntityType)
        {
            this._configurationEntityType = configurationEntityType;
        }

        #endregion


        #region Public Properties

        public override string ConfigurationEntityType => this._configurationEntityType;

        #endregion


        #region Protected Properties

        /// <summary>
        /// Fallback handed to GetAttributeValue for ATX_ATTRIBUTE_MAXIMUM_TEXT_LENGTH, so a value
        /// stored on the entity takes precedence.
        /// </summary>
        protected virtual int DefaultMaximumTextLength => 255;

        /// <summary>
        /// When null, AddToFilterBar returns at once, so ATX_CUSTOMIZATION_ADD_TO_FILTER_BAR has no
        /// effect; among the subclasses here only the boolean one sets it.
        /// </summary>
        protected virtual string FacetViewFilterImplementation => null;

        #endregion


        #region Public Methods

        /// <summary>
        /// Returns false for a null context, an entity of another type, a blank name, no resolvable
        /// element types, a missing view group, a missing ReportData view, or any exception. The
        /// order is: create attribute, hook, references, view groups, search config, filter bar,
        /// reporting.
        /// </summary>
        public override bool Configure(IContext context, IEntity entity)
        {
            try
            {
                if (context == null) return false;
                if (entity == null || !StringComparer.OrdinalIgnoreCase.Equals(this.ConfigurationEntityType, entity.Type)) return false;

                string name = StorageUtility.GetAttributeValue<string>(entity, "AT_ID", CultureInfo.InvariantCulture)?.Trim();
                // Keys not found in RuleSet.ElementTypes become null and are dropped, so unknown
                // element type keys are ignored rather than failing.
                IEnumerable<ElementType> validForElementTypes = StorageUtility.GetAttributeValue(entity, "ATX_VALID_FOR_ELEMENT_TYPES", Array.Empty<string>(), CultureInfo.InvariantCulture)
                    .Select(t => context.RuleSet.ElementTypes.TryGetValue(t, out ElementType value) ? value : null).ExcludeNullValues();
                // -1 is stored as a real sort order on new group items, so AddItem places such an
                // item before any item whose order is 0 or more.
                var sortOrder = StorageUtility.GetAttributeValue(entity, "ATX_SORT_ORDER", -1, CultureInfo.InvariantCulture);
                // An empty array makes CustomizeViews loop zero times and return true, so the
                // attribute is placed in no group at all.
                var validForFacetGroups = StorageUtility.GetAttributeValue(entity, "ATX_CUSTOMIZATION_VALID_FOR_GROUP", Array.Empty<string>(), CultureInfo.InvariantCulture);
                bool hideOnlyForViewer = StorageUtility.GetAttributeValue<bool>(entity, "ATX_CUSTOMIZATION_ONLY_FOR_VIEWER", CultureInfo.InvariantCulture);
                bool formatAsImage = StorageUtility.GetAttributeValue<bool>(entity, "ATX_CUSTOMIZATION_FORMAT_AS_IMAGE", CultureInfo.InvariantCulture);
                bool addAttributeToReporting = StorageUtility.GetAttributeValue(entity, "ATX_CUSTOMIZATION_ADD_ATTRIBUTE_TO_REPORTING", false, CultureInfo.InvariantCulture);

                // Checked before anything is created, so a rejected entity leaves the
                // configuration untouched.
                if (string.IsNullOrWhiteSpace(name) || validForElementTypes.IsEmpty())
                {
                    return false;
                }

                // The limits fall back to int.MinValue and int.MaxValue, which leaves the range
                // open. An API name, "custom" plus the PascalCase form of the name, is set only
                // when reporting is requested; otherwise it is null.
                var attributeType =
                    CustomizationUtility.CreateAttribute(
                        this,
                        context,
                        name,
                        names: CustomizationUtility.GetNames(this, entity),
                        descriptions: CustomizationUtility.GetDescriptions(this, entity),
                        tooltips: CustomizationUtility.GetToolTips(this, entity),
                        shortKeys: CustomizationUtility.GetShortKeys(this, entity),
                        isInvariantCulture: StorageUtility.GetAttributeValue(entity, "ATX_ATTRIBUTE_LANGUAGE_INDEPENDENT", false, CultureInfo.InvariantCulture),
                        dataType: GetAttributeDataType(context, entity),
                        maximumTextLength: StorageUtility.GetAttributeValue(entity, "ATX_ATTRIBUTE_MAXIMUM_TEXT_LENGTH", this.DefaultMaximumTextLength, CultureInfo.InvariantCulture),
                        lowerLimit: StorageUtility.GetAttributeValue(entity, "ATX_ATTRIBUTE_LOWER_LIMIT", int.MinValue, CultureInfo.InvariantCulture),
                        upperLimit: StorageUtility.GetAttributeValue(entity, "ATX_ATTRIBUTE_UPPER_LIMIT", int.MaxValue, CultureInfo.InvariantCulture),
                        apiName: addAttributeToReporting ? "custom" + CommonUtility.ToPascalCase(name) : null);

                attributeType.EditableInReleasedStateGroup = StorageUtility.GetAttributeValue<bool>(entity,
                     "ATX_ATTRIBUTE_IS_EDITABLE_IN_RELEASED_STATE_GROUP",
                     CultureInfo.InvariantCulture);

                // Runs before any reference exists, so an override sees the new attribute type but
                // no references yet.
                this.OnAttributeCreated(attributeType, context, entity);
                this.CreateAttributeReferences(context, entity, name, validForElementTypes, attributeType);

                // A missing group aborts here, after the attribute and its references are already
                // in place.
                if (this.CustomizeViews(context, attributeType, sortOrder, hideOnlyForViewer, addAttributeToReporting, formatAsImage, validForFacetGroups) == false)
                {
                    return false;
                }

                if (StorageUtility.GetAttributeValue(entity, "ATX_CUSTOMIZATION_ADD_ATTRIBUTE_TO_SEARCH_CONFIG", false, CultureInfo.InvariantCulture))
                {
                    CustomizationUtility.CreateSearchConfigEntry(this, context, attributeType.Key);
                }

                if (StorageUtility.GetAttributeValue(entity, "ATX_CUSTOMIZATION_ADD_TO_FILTER_BAR", false, CultureInfo.InvariantCulture))
                {
                    this.AddToFilterBar(validForElementTypes, attributeType);
                }

                // Without reporting, the search and filter bar steps are the last ones and the
                // call succeeds.
                if (addAttributeToReporting == false) return true;

                var result = this.ConfigureReporting(context, attributeType, hideOnlyForViewer, validForFacetGroups);

                // ConfigureReporting returns null after adding the report field and true when it
                // skips it, and both count as success; only false, for a missing ReportData chain,
                // fails.
                return result == null || result.Value;
            }
            catch (Exception ex)
            {
                // Logged as an error and turned into false; changes made before the exception stay
                // in the context.
                ex.LogException(eventType: TraceEventType.Error);

                return false;
            }
        }

        #endregion


        #region Protected Virtual Methods


        /// <summary>
        /// Empty by default; called once with the attribute type before its references are created.
        /// </summary>
        protected virtual void OnAttributeCreated(AttributeType attributeType, IContext context, IEntity entity)
        {
        }

        /// <summary>
        /// Empty by default; called for each non-null reference, including the one on
        /// OTX_EDIT_ATTRIBUTES. Subclasses use it to attach default value generators.
        /// </summary>
        protected virtual void OnAttributeRefCreated(AttributeType attributeType, AttributeTypeRef attributeTypeRef, IContext context, IEntity entity)
        {
        }

        /// <summary>
        /// Empty by default; called for every group item in each group, whether it was just added
        /// or already present.
        /// </summary>
        protected virtual void OnGroupItemCreated(GroupItem detailAttribute)
        {
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Keeps OrderedItems in ascending SortOrder. An item without an order, or any item added
        /// to an empty list, is appended at the end. An item with equal order goes after the
        /// existing ones: inserting order 5 into [1, 5, 9] passes 1, stops at 5 because the next
        /// value 9 &gt; 5, and gives [1, 5, 5, 9].
        /// </summary>
        private void AddItem(GroupDefinition group, GroupItem item)
        {
            if (group.OrderedItems.IsEmpty() || !item.CustomizationData.SortOrder.HasValue)
            {
                group.OrderedItems.Add(item);

                return;
            }

            SyncableLinkedList<GroupItem>.SyncableLinkedListNode current = group.OrderedItems.First;
            // The loop below only inserts after a node, so placing an item ahead of the first one
            // needs this separate check.
            if (current.Value.CustomizationData.SortOrder.HasValue && current.Value.CustomizationData.SortOrder.Value > item.CustomizationData.SortOrder.Value)
            {
                group.OrderedItems.AddBefore(current.Value, item);
                return;
            }

            while (current != null)
            {
                SyncableLinkedList<GroupItem>.SyncableLinkedListNode next = current.Next;
                // Neighbours without a sort order never stop the walk, so the item is placed after
                // them.
                if (next == null || (next.Value.CustomizationData.SortOrder.HasValue && next.Value.CustomizationData.SortOrder.Value > item.CustomizationData.SortOrder.Value))
                {
                    group.OrderedItems.AddAfter(current.Value, item);

                    return;
                }

                current = next;
            }

            group.OrderedItems.AddAfter(current.Value, item);
        }

        /// <summary>
        /// Adds one filter for the attribute to each distinct filter set of the facet views that
        /// show at least one configured element type. Facet types are taken once per name and
        /// filter sets once per key, so a set shared by several views gets only one entry.
        /// </summary>
        private void AddToFilterBar(IEnumerable<ElementType> elementTypes, AttributeType attributeType)
        {
            if (this.FacetViewFilterImplementation == null) return;

            // Built once so each view's visibility check is a set intersection rather than a scan
            // of the sequence.
            HashSet<ElementType> configuredElementTypes = elementTypes.ToHashSet();

            TypeSet<FacetViewFilterSetting>[] facetViewFilterSets = elementTypes
                .Select(e => e.FacetType)
                .DistinctBy(f => f.Name)
                .SelectMany(f => f.OrderedFacetViews)
                .Where(v => v.FacetViewFilterSet != null && this.AnyElementTypeIsVisible(v, configuredElementTypes))
                .Select(v => v.FacetViewFilterSet)
                .DistinctBy(s => s.Key)
                .ToArray();

            foreach (TypeSet<FacetViewFilterSetting> facetViewFilterSet in facetViewFilterSets)
            {
                var filterKey = "filter-" + attributeType.Key;
                // A set that already holds this attribute's filter key is skipped, so running
                // Configure again does not add a second filter.
                if (facetViewFilterSet.Types.ContainsKey(filterKey)) continue;

                FacetViewFilterSetting facetViewFilterSetting = new FacetViewFilterSetting
                {
                    Key = filterKey,
                    TextKey = attributeType.TextKey,
                    Implementation = this.FacetViewFilterImplementation
                };
                // The Attribute setting holds the attribute key and is how the filter
                // implementation is told which attribute to filter on.
                facetViewFilterSetting.Settings.Add(new Configuration.KeyValueSetting
                {
                    Name = "Attribute",
                    Value = attributeType.Key
                });

                facetViewFilterSet.OrderedTypes.Add(facetViewFilterSetting);
            }
        }

        /// <summary>
        /// True when the view's element types share at least one member with the configured set.
        /// </summary>
        private bool AnyElementTypeIsVisible(FacetView v, HashSet<ElementType> configuredElementTypes)
        {
            IEnumerable<ElementType> elementTypes = v.GetElementTypes();
            return configuredElementTypes.Intersect(elementTypes).IsNotEmpty();
        }

        /// <summary>
        /// Three-valued result: false when the ReportData view, content or group is missing; true
        /// when the first group key is itself a group of the report content; null once the field is
        /// ensured in the ReportData group.
        /// </summary>
        private bool? ConfigureReporting(IContext context, IAttributeType attributeType, bool hideOnlyForViewer, string[] groupKeys)
        {
            if (!context.Views.ViewDefinitions.TryGetValue("ReportData", out ViewDefinition myFieldReportViewDef) || !myFieldReportViewDef.ContentDefinitions.TryGetValue("ReportData", out ContentDefinition myFieldReportContentDef) || !myFieldReportContentDef.Groups.TryGetValue("ReportData", out GroupDefinition myFields))
                return false;

            Strings neutralStrings = context.GetStrings(CultureInfo.InvariantCulture);
            // Registers the camel-case API name under the invariant culture; skipped when the
            // context returns no strings for it.
            neutralStrings?.TryAddString($"AttributeType.{attributeType.Key}.{CultureVariant.ApiName}", attributeType.ToCamelCase(), Configuration.TextQuality.Unknown);

            // Only the first key is checked. When it names a report group, the attribute is not
            // added to the generic ReportData group.
            if (groupKeys.IsNotEmpty() && myFieldReportContentDef.Groups.ContainsKey(groupKeys[0]))
            {
                return true;
            }

            // An existing item keyed by the attribute is reused. A new one gets no sort order, so
            // AddItem appends it at the end.
            if (!myFields.Items.TryGetValue(attributeType.Key, out GroupItem myField))
            {
                myField = new FrameworkServices.Configuration.Attribute { Key = attributeType.Key };
                this.AddItem(myFields, myField);
            }

            if (hideOnlyForViewer)
            {
                CustomizationUtility.Hide(this, myField.Filters, hideOnlyForViewer);
            }

            return null;
        }

        /// <summary>
        /// The type argument is the attribute name, not its data type. One reference is created per
        /// mapping of each element type, using the mapping's entity type string, plus one on
        /// OTX_EDIT_ATTRIBUTES with the dialog proxy value provider. The hook runs only for
        /// references that are not null.
        /// </summary>
        private void CreateAttributeReferences(IContext context, IEntity entity, string type, IEnumerable<ElementType> elementTypes, AttributeType attributeType)
        {
            foreach (var relationName in elementTypes.SelectMany(t => t.OrderedMappings))
            {
                var attributeTypeRef = CustomizationUtility.CreateAttributeTypeReference(this, context, relationName.EntityTypeString, type);
                if (attributeTypeRef != null)
                {
                    this.OnAttributeRefCreated(attributeType, attributeTypeRef, context, entity);
                }
            }

            var editAttributesAttributeTypeRef =
                CustomizationUtility.CreateAttributeTypeReference(this, context, "OTX_EDIT_ATTRIBUTES", type, valueProvider: "DialogProxyValueProvider");
            if (editAttributesAttributeTypeRef != null)
            {
                this.OnAttributeRefCreated(attributeType, editAttributesAttributeTypeRef, context, entity);
            }
        }

        /// <summary>
        /// Processes the group keys in order and returns false at the first key with no matching
        /// group definition, leaving earlier groups already changed.
        /// </summary>
        private bool CustomizeViews(IContext context, IAttributeType attributeType, int sortOrder, bool hideOnlyForViewer, bool availableInRestApi, bool formatAsImage, string[] groupKeys)
        {
            for (var i = 0; i < groupKeys.Length; i++)
            {
                // A null entry in the group list falls back to the CustomAttributes group.
                var group = groupKeys[i] ?? "CustomAttributes";
                if (!context.Views.GroupDefinitions.TryGetValue(group, out GroupDefinition myFields))
                {
                    return false;
                }

                // A reused item keeps its own sort order; the entity's sort order applies only to
                // newly created items.
                if (!myFields.Items.TryGetValue(attributeType.Key, out GroupItem myField))
                {
                    myField = new FrameworkServices.Configuration.Attribute { Key = attributeType.Key };
                    myField.CustomizationData.SortOrder = sortOrder;
                    this.AddItem(myFields, myField);
                }

                // Only ever set, never cleared, so an item once formatted as a title image stays
                // that way after the flag is turned off.
                if (formatAsImage)
                {
                    myField.Format = Configuration.DisplayFormat.TitleImage;
                }

                this.OnGroupItemCreated(myField);

                if (hideOnlyForViewer)
                {
                    CustomizationUtility.Hide(this, myField.Filters, hideOnlyForViewer);
                }

                // The first group keeps the item visible to the REST API, and each later group
                // excludes it. With groups [A, B], only A exposes the attribute when reporting is
                // on.
                if (i > 0 & availableInRestApi)
                {
                    myField.Filters.Add(new Filter
                    {
                        Key = "RestApi",
                        Mode = FilterMode.Exclude
                    });
                }
            }

            return true;
        }

        #endregion
    }

    /// <summary>
    /// Boolean attribute; its filter implementation makes it the only subclass here whose entities
    /// can add filter bar entries.
    /// </summary>
    public class CreateBooleanAttributeCustomization : CreateAttributeCustomizationBase
    {
        #region Constants

        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_BOOLEAN";

        #endregion

        #region Constructor

        public CreateBooleanAttributeCustomization()
            : base(configurationEntityType: TYPE)
        {
        }

        #endregion

        #region Protected Properties

        protected override string FacetViewFilterImplementation => "BooleanAttributeFilter";

        #endregion

        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity)
        {
            return AttributeDataType.Boolean;
        }

        protected override void OnAttributeRefCreated(AttributeType attributeType, AttributeTypeRef attributeTypeRef, IContext context, IEntity entity)
        {
            var attributeValue =
                StorageUtility.GetAttributeValue<bool>(entity, "ATX_ATTRIBUTE_DEFAULT_VALUE_BOOL", CultureInfo.InvariantCulture);

            // bool.ToString gives "True" or "False", and a missing entity value falls to false
            // under GetAttributeValue's default for bool.
            attributeTypeRef.ValueGenerator =
                new DefaultValueGenerator
                {
                    Value = attributeValue.ToString()
                };
        }
    }

    /// <summary>
    /// Uses the base steps unchanged apart from the data type, so its references get no default
    /// value generator.
    /// </summary>
    public class CreateConstNameReturnAttributeCustomization : CreateAttributeCustomizationBase
    {
        #region Constants

        public const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_CONST_NAME_RETURN";

        #endregion

        #region Constructor

        public CreateConstNameReturnAttributeCustomization()
            : base(configurationEntityType: TYPE)
        {
        }

        #endregion

        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity)
        {
            return AttributeDataType.ConstNameReturn;
        }
    }

    /// <summary>
    /// Date attribute whose references get a default value read from the entity.
    /// </summary>
    public class CreateDateAttributeCustomization : CreateAttributeCustomizationBase
    {
        #region Constants

        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_DATE";

        #endregion

        #region Constructor

        public CreateDateAttributeCustomization()
            : base(configurationEntityType: TYPE)
        {
        }

        #endregion

        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity)
        {
            return AttributeDataType.Date;
        }

        protected override void OnAttributeRefCreated(AttributeType attributeType, AttributeTypeRef attributeTypeRef, IContext context, IEntity entity)
        {
            DateTime attributeValue =
                StorageUtility.GetAttributeValue<DateTime>(entity, "ATX_ATTRIBUTE_DEFAULT_VALUE_DATE", CultureInfo.InvariantCulture);

            // ToShortDateString uses the current culture's short date pattern, so the stored text
            // depends on the thread culture, unlike the float and integer subclasses.
            attributeTypeRef.ValueGenerator = new DefaultValueGenerator
            {
                Value = attributeValue.ToShortDateString()
            };
        }
    }

    /// <summary>
    /// Float attribute whose references get a default value read from the entity.
    /// </summary>
    public class CreateFloatAttributeCustomization : CreateAttributeCustomizationBase
    {
        #region Constants

        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_FLOAT";

        #endregion

        #region Constructor

        public CreateFloatAttributeCustomization()
            : base(configurationEntityType: TYPE)
        {
        }

        #endregion

        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity)
        {
            return AttributeDataType.Float;
        }

        protected override void OnAttributeRefCreated(AttributeType attributeType, AttributeTypeRef attributeTypeRef, IContext context, IEntity entity)
        {
            float attributeValue =
                StorageUtility.GetAttributeValue<float>(entity, "ATX_ATTRIBUTE_DEFAULT_VALUE_FLOAT", CultureInfo.InvariantCulture);

            // Formatted with the invariant culture, so 1.5 is stored as "1.5" and never "1,5".
            attributeTypeRef.ValueGenerator =
                new DefaultValueGenerator
                {
                    Value = attributeValue.ToString(CultureInfo.InvariantCulture)
                };
        }
    }

    /// <summary>
    /// Only the data type differs from the base; its references get no default value.
    /// </summary>
    public class CreateHtmlAttributeCustomization : CreateAttributeCustomizationBase
    {
        #region Constants

        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_HTML";

        #endregion

        #region Constructor

        public CreateHtmlAttributeCustomization()
            : base(configurationEntityType: TYPE)
        {
        }

        #endregion

        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity)
        {
            return AttributeDataType.Html;
        }
    }

    /// <summary>
    /// Integer attribute whose references get a default value read from the entity.
    /// </summary>
    public class CreateIntegerAttributeCustomization : CreateAttributeCustomizationBase
    {
        #region Constants

        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_INTEGER";

        #endregion

        #region Constructor

        public CreateIntegerAttributeCustomization()
            : base(configurationEntityType: TYPE)
        {
        }

        #endregion

        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity)
        {
            return AttributeDataType.Integer;
        }

        protected override void OnAttributeRefCreated(AttributeType attributeType, AttributeTypeRef attributeTypeRef, IContext context, IEntity entity)
        {
            var attributeValue =
                StorageUtility.GetAttributeValue<int>(entity, "ATX_ATTRIBUTE_DEFAULT_VALUE_INTEGER", CultureInfo.InvariantCulture);

            // Invariant formatting keeps the text free of culture-specific digits or group
            // separators.
            attributeTypeRef.ValueGenerator =
                new DefaultValueGenerator
                {
                    Value = attributeValue.ToString(CultureInfo.InvariantCulture)
                };
        }
    }

    /// <summary>
    /// Links value attribute with a much larger text limit than the base.
    /// </summary>
    public class CreateLinksValueAttributeCustomization : CreateAttributeCustomizationBase
    {
        #region Constants

        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_LINKSVALUE";

        #endregion

        #region Constructor

        public CreateLinksValueAttributeCustomization()
            : base(configurationEntityType: TYPE)
        {
        }

        #endregion

        #region Protected Properties

        /// <summary>
        /// 10 * 1024 * 1024 = 10485760 characters, in place of the base default of 255.
        /// </summary>
        protected override int DefaultMaximumTextLength => 10 * 1024 * 1024;

        #endregion

        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity)
        {
            return AttributeDataType.LinksValue;
        }
    }

    /// <summary>
    /// Multi-line text attribute; text length falls back to the base default of 255.
    /// </summary>
    public class CreateMultiLineTextAttributeCustomization : CreateAttributeCustomizationBase
    {
        #region Constants

        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_MULTILINETEXT";

        #endregion

        #region Constructor

        public CreateMultiLineTextAttributeCustomization()
            : base(configurationEntityType: TYPE)
        {
        }

        #endregion

        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity)
        {
            return AttributeDataType.MultiLineText;
        }
    }

    /// <summary>
    /// Multi-selection attribute whose group items are excluded from export.
    /// </summary>
    public class CreateMultiSelectionValueAttributeCustomization : CreateSelectionValueAttributeCustomizationBase
    {
        #region Constants

        internal const string TYPE = "OTX_CUSTOMIZATION_CREATE_ATTRIBUTE_MULTISELECTIONVALUE";

        #endregion

        #region Constructor

        public CreateMultiSelectionValueAttributeCustomization()
            : base(configurationEntityType: TYPE)
        {
        }

        #endregion

        protected override AttributeDataType GetAttributeDataType(IContext context, IEntity entity)
        {
            return AttributeDataType.MultiSelectionValue;
        }

        /// <summary>
        /// Sets IsExportDisabled on each group item passed to the hook, whether newly added or
        /// already present.
        /// </summary>
        protected override void OnGroupItemCreated(GroupItem detailAttribute)
        {
            detailAttribute.IsExportDisabled = true;
        }
    }
}
