/*
 * Read-only table data source whose rows come, depending on the RelationType setting, either from
 * the shapes on a proxy's mapped diagram or from related contexts reached through a detail view.
 * All the capability checks it overrides answer false. On top of the base column groups it adds
 * one group of inverted columns, one per distinct selectable value of the configured selection
 * attribute types. Each cell in that group lists the attribute types in which the row holds that
 * value.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class FacetViewTableDataSource : RelatedDataSource
    {
        public FacetViewTableDataSource(SettingsBase settings) : base(settings)
        {
            // Settings are read once here: missing InvertedAttributeTypes or RelatedTypes give
            // empty sets, missing InvertedWidth gives 0, and missing RelationType falls back to
            // content mode.
            _invertedAttributeTypes = settings.TryGetValue("InvertedAttributeTypes", out KeyValueSetting setting) ? setting.SplitValueToHashSet() : new HashSet<string>();
            _invertedWidth = settings.TryGetValue("InvertedWidth", out setting) ? setting.ValueToInt() : 0;
            _relationType = settings.TryGetValue("RelationType", out setting) ? setting.Value : RELATION_TYPE_CONTENT;
            _relatedTypes = settings.TryGetValue("RelatedTypes", out setting) ? setting.SplitValueToHashSet() : new HashSet<string>();           

            // The inverted group and each of its properties share this instance, so they refer to
            // the same group definition.
            _groupDef = new GroupDefinition() { Key = "InvertedProperties" };
        }

        const string RELATION_TYPE_CONTENT = "AVTX_CUSTOMIZATION_RELATION_TYPE_CONTENT";
        const string RELATION_TYPE_CONNECTION = "AVTX_CUSTOMIZATION_RELATION_TYPE_CONNECTION";

        protected internal override HashSet<string> RequiredFeatures { get; } = new HashSet<string>() { "CustomViewsForTableWidgetFeature" };

        private readonly GroupDefinition _groupDef;
        private readonly HashSet<string> _invertedAttributeTypes;
        private readonly int _invertedWidth;
        private readonly HashSet<string> _relatedTypes;
        private readonly string _relationType;

        public override bool DisableSortingOnSelect => true;

        public override bool CanRemove(FacetViewSelection selection) => false;
        protected override bool CanChangeParentInternal(ContextToken token, ProxyBase proxy) => false;
        protected override bool CanChangeParentValidate(ContextToken token) => false;
        protected override bool CanConsolidateElementTypes(ElementType elementTypeA, ElementType elementTypeB) => false;
        protected override bool CanConsolidateInternal(ContextToken token, ProxyBase proxy) => false;
        protected override bool CanConsolidateValidate(ContextToken token) => false;
        protected override bool CanCopyInternal(ContextToken token, ProxyBase proxy) => false;
        protected override bool CanCopyValidate(ContextToken token) => false;
        protected override bool CanEditAccordingToAuthorAttributesInternal(ContextToken token, ProxyBase proxy) => false;
        protected override bool CanInsertInternal(ContextToken token, ProxyBase proxy, string type) => false;
        protected override bool CanInsertValidate(ContextToken token) => false;
        protected override bool CanMoveInternal(ContextToken token, ProxyBase proxy, MoveAction moveAction) => false;
        protected override bool CanMoveValidate(ContextToken token) => false;
        
        protected override bool? CanRemoveInternal(ContextToken token, ProxyBase proxy) => false;

        protected override bool CanRemoveValidate(ContextToken token) => false;

        protected override IEnumerable<FacetViewGroup> CreateGroups()
        {
            // Values are grouped by their (Key, TextKey) pair across all configured attribute
            // types. A value defined in two types therefore yields one column whose getter sees
            // both (type, value) pairs. Types that are neither single nor multi selection
            // contribute nothing.
            var invertedGroup = new FacetViewGroup(Context.Method.AttributeTypes.TryGetValues(_invertedAttributeTypes)
                    .Where(x => x.DataType.In(AttributeDataType.SelectionValue, AttributeDataType.MultiSelectionValue))
                    .SelectMany(x => x.AllSelectableValues.Values.Select(y => (x, y)))
                    .GroupBy(x => (x.y.Key, x.y.TextKey))
                    .Select(x => new FacetViewProperty(CreateGroupItem(x.Key.Key, x.Key.TextKey), (p, _) => GetInvertedAttributeValue(x, p), setter: null, isEmptyCheck: null, group: _groupDef)),
                _groupDef);

            return base.CreateGroups().Append(invertedGroup);
        }

        /// <summary>
        /// Any RelationType other than the two constants yields no rows; paging, sorting and filter
        /// are not passed to either branch.
        /// </summary>
        protected override IEnumerable<ProxyBase> GetProxiesInternal(ContextToken token, ProxyBase proxy, Paging paging, IEnumerable<OrderByAttribute> sorting, ViewFilter filter, LastVersionStrategy lastVersionStrategy = LastVersionStrategy.DetectFromRole)
        {
            switch (_relationType)
            {
                case RELATION_TYPE_CONTENT:
                    return GetContentProxies(token, proxy, lastVersionStrategy);
                case RELATION_TYPE_CONNECTION:
                    return GetConnectedProxies(token, proxy);
                default:
                    return Enumerable.Empty<ProxyBase>();
            }
        }

        private bool ContainsSelectionValue(ProxyBase proxy, IAttributeType attributeType, ISelectableValue selectableValue)
        {
            var attributeValue = proxy.GetAttributeValue(attributeType);

            switch (attributeType.DataType)
            {
                case AttributeDataType.MultiSelectionValue:
                    // A multi-selection value matches when the attribute holds a string array
                    // containing the key, ignoring case; any other runtime type counts as not
                    // selected.
                    return attributeValue is string[] stringArray && stringArray.Contains(selectableValue.Key, StringComparer.OrdinalIgnoreCase);
                case AttributeDataType.SelectionValue:
                    return attributeValue is string @string && StringComparer.OrdinalIgnoreCase.Equals(@string, selectableValue.Key);
                default:
                    return false;
            }
        }

        private IEnumerable<ProxyBase> GetConnectedProxies(ContextToken token, ProxyBase proxy)
        {
            if (!ContextToken.TryCreateDetailViewContextToken(token, proxy.PrimaryEntityType.InheritanceHierarchy, out var detailToken))
                return Enumerable.Empty<ProxyBase>();

            // In this mode RelatedTypes names properties of the detail view rather than element
            // types, and an empty set yields no rows. Properties that are missing, have no getter
            // or do not return a RelatedContext are skipped.
            return _relatedTypes.SelectMany(x =>
            {
                if (!(detailToken.FacetView.DataSource.GetProperty(detailToken, x)?.Getter?.Invoke(proxy, detailToken) is RelatedContext relatedContext))
                    return Enumerable.Empty<ProxyBase>();

                return relatedContext.Configuration.Get(detailToken, proxy);
            }).ExcludeNullValues();
        }

        private IEnumerable<ProxyBase> GetContentProxies(ContextToken token, ProxyBase proxy, LastVersionStrategy lastVersionStrategy)
        {
            var diagram = proxy.GetMappedDiagram();

            if (diagram == null)
                return Enumerable.Empty<ProxyBase>();

            // A shape is kept only if it is structure-building and resolves to an entity. Kept
            // shapes are ordered by ZIndex, with ties keeping diagram order because OrderBy is
            // stable, and turned into proxies. An empty RelatedTypes set keeps every element type.
            return diagram.GetShapes()
                .Where(x => x.IsStructureBuilding())
                .ExcludeNullValues()
                .Select(x => new { Shape = x, Entity = GetVersionEntity(x, token, lastVersionStrategy) })
                .Where(x => x.Entity != null)
                .OrderBy(x => x.Shape.ZIndex)
                .Select(x => ProxyBase.Get(Context, x.Entity, x.Shape))
                .ExcludeNullValues()
                .Where(x => _relatedTypes.IsEmpty() || _relatedTypes.Contains(x.ElementType.Name));
        }

        private string GetInvertedAttributeValue(IEnumerable<(IAttributeType a, ISelectableValue v)> invertedValues, ProxyBase proxy)
        {
            var relatedPropertyGroups = invertedValues.GroupBy(x => x.a.GetLocalizedShortKey(Context.Storage));

            // Example: value column X comes from attribute types A and B. If the row has X
            // selected in A only, the cell is A's localized short key; selected in both, it is
            // both keys joined by a comma; in neither, no names are listed. Attribute types
            // sharing one short key merge into a single entry.
            return string.Join(",", relatedPropertyGroups.Select(x =>
            {
                if (!x.Any(y => ContainsSelectionValue(proxy, y.a, y.v)))
                    return null;

                return x.Key;
            }).ExcludeNullValues());
        }

        private IEntity GetVersionEntity(IShape shape, ContextToken token, LastVersionStrategy lastVersionStrategy)
        {
            if (shape?.Item == null)
                return null;

            // Items whose type has no release cycle, and items that already are version entities,
            // are used as they are. Otherwise the release behaviour resolves the last version
            // according to the strategy; a null result drops the shape.
            if (!Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(shape.Item.Type, out var elementType))
                return shape.Item;

            if (elementType.IsVersionEntity(shape.Item))
                return shape.Item;

            return Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(shape.Item, token, lastVersionStrategy);
        }

        private GroupItem CreateGroupItem(string key, string textKey)
        {
            var groupItem = new CustomItem(textKey) { Key = key };

            // A width of 0 or less, which is the default when InvertedWidth is absent, leaves the
            // item's default width.
            if (_invertedWidth > 0)
            {
                groupItem.Width = _invertedWidth;
            }

            return groupItem;
        }
    }
}
