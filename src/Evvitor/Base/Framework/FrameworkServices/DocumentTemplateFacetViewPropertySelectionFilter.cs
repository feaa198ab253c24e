using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

#if FULL_ASSEMBLY
namespace Evvitor.Base.Framework.FrameworkServices
#else
// ReSharper disable once CheckNamespace
namespace Evvitor.Base.Framework.FrameworkServices
#endif
{
    public class DocumentTemplateFacetViewPropertySelectionFilter : IAttributeSelectionFilter
    {
        private static readonly AttributeDataType[] _validAttributeDataTypes = {
                                                                                   AttributeDataType.Boolean,
                                                                                   AttributeDataType.CombinedValue,
                                                                                   AttributeDataType.Date,
                                                                                   AttributeDataType.Float,
                                                                                   AttributeDataType.Html,
                                                                                   AttributeDataType.Integer,
                                                                                   AttributeDataType.LinksValue,
                                                                                   AttributeDataType.MultiLineText,
                                                                                   AttributeDataType.MultiSelectionValue,
                                                                                   AttributeDataType.SelectionValue,
                                                                                   AttributeDataType.SingleLineText,
                                                                                   AttributeDataType.Timestamp
                                                                               };

        private readonly IContext _context;

        public DocumentTemplateFacetViewPropertySelectionFilter(IContext context, SettingsBase settings)
        {
            _context = context;
        }
        /// <inheritdoc />
        public bool IsNullable => true;

        /// <inheritdoc />
        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
            => baseDictionary;

        /// <inheritdoc />
        public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            var views = _context.Views;
            var view = views.ViewDefinitions.GetValue("Detail");
            var content = view?.ContentDefinitions.GetValue("Detail");
            var elementType = GetElementTypeName(entity);

            if (content == null || elementType == null)
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            IEnumerable<GroupRef> groupRefs = content.OrderedGroups.Where(g => CheckValidity(g, elementType));

            return groupRefs.SelectMany(g => GetFilteredGroupItems(g, views, elementType))
                            .AsLocalizedSelectable(g => g.Key, (g, c) => g.GetLocalizedDisplayName(entity.Storage, c, CultureVariant.Standard, null) + " (" + g.Key + ")")
                            .OrderBy(s => s.GetLocalizedDisplayName(entity.Storage, null, CultureVariant.Standard, null));
        }

        private bool CheckValidity(IFilters toFilter, ElementType elementType)
        {
            return UserUtility.IsValidByTags(
                toFilter,
                StorageUtility.Yield(elementType.Key, RuleSetHelper.GetPrimaryMappedEntityType(elementType, _context).InheritanceHierarchy));
        }

        private ElementType GetElementTypeName(IEntity entity)
        {
            var facet = _context.Rules.DetermineFacet(entity);
            var root = ContextToken.CreateContextToken(facet, _context);

            var proxy = root.FacetView.DataSource.GetRootProxies(root, ProxyBase.Get(_context, entity), null).FirstOrDefault();
            var name = proxy.PrimaryEntity.GetAttributeValue<string>("ATX_VALID_FOR_ELEMENT_TYPE", CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(name) && _context.RuleSet.TryGetElementType(name, out var elementType))
            {
                return elementType;
            }

            return null;

        }

        private IEnumerable<GroupItem> GetFilteredGroupItems(GroupRef g, Views views, ElementType elementType)
        {
            return views.GroupDefinitions[g.Key].OrderedItems.Where(i =>
                                                                    {
                                                                        if (i is Attribute attribute)
                                                                        {
                                                                            if (_context.Method.AttributeTypes.TryGetValue(attribute.Key, out var attributeType))
                                                                            {
                                                                                if (attributeType.DataType.In(_validAttributeDataTypes) && RuleSetHelper.GetPrimaryMappedEntityType(elementType, _context)
                                                                                                                                                     .AttributeTypeRefs
                                                                                                                                                     .ContainsKey(attribute.Key))
                                                                                {
                                                                                    return true;
                                                                                }
                                                                            }
                                                                        }

                                                                        if (i is ApplicationAttribute applicationAttribute)
                                                                        {
                                                                            if (applicationAttribute.GetApplicationAttributeDataType().In(_validAttributeDataTypes))
                                                                            {
                                                                                return true;
                                                                            }
                                                                        }

                                                                        if (i is RelatedContextBase)
                                                                        {
                                                                            return true;
                                                                        }

                                                                        return false;
                                                                    });
        }
    }
}
