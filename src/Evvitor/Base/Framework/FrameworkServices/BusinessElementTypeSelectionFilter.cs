#region Using Directives

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using static Evvitor.LinqUtility;
using static Evvitor.FrameworkServicesLocalizationUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.AttributeSelectionFilterUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.MethodHelper;

#endregion

// ncrunch: rdi default
// ReSharper disable once CheckNamespace
namespace Evvitor.Base.Framework.FrameworkServices
{
    /// <summary>
    /// Lists business element types as "facet type -&gt; element type" choices, sorted by display
    /// name and made unique.
    /// </summary>
    public class BusinessElementTypeSelectionFilter : IAttributeSelectionFilter
    {

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessElementTypeSelectionFilter"/> class.
        /// </summary>
        /// <param name="context">The context to find the facet type keys.</param>
        /// <param name="settings">The setting on the attribute.</param>
        public BusinessElementTypeSelectionFilter(IContext context, AttributeSelectionFilterDefinition settings)
        {
            _context = context;
        }

        #endregion

        #region IAttributeSelectionFilter Members

        /// <summary>
        /// Inidcates if nullValue shall be included as an attribute selection on server side.
        /// </summary>
        public bool IsNullable => false;

        public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
            IEntityType entityType, IEntity entity, string type, ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
        {
            return baseDictionary;
        }

        /// <summary>
        /// Retrieves the complete sorted selection.
        /// </summary>
        /// <param name="entity">The entity to retrieve the attributes for.</param>
        /// <param name="type">The type of the attribute.</param>
        /// <param name="baseSelection">The selection to sort.</param>
        /// <returns>The sorted, unique selectable business element types.</returns>
        public IEnumerable<ISelectableValue> FilterSelection(
            IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
        {
            SyncableLinkedList<ElementType> elementTypes = _context?.RuleSet?.OrderedElementTypes;

            // A missing context or rule set yields null, which is handled here the same way as an
            // empty list.
            if (elementTypes.IsEmpty())
            {
                return Enumerable.Empty<ISelectableValue>();
            }

            // Types whose primary entity type is an element or version container are excluded.
            // Types whose entity type cannot be found are kept.
            IEnumerable<ElementType> selectedElementTypes = elementTypes
                .Where(e => !(_context.Method.TryFindItemType(e.PrimaryMapping.EntityTypeString, out IItemType itemType) 
                              && CommonUtility.In(itemType.DefaultKind, ItemKind.ElementContainer, ItemKind.VersionContainer))
                            && CommonUtility.In(e.FacetType.Kind, FacetTypeKind.Business)
                            && Filter(_context, e));

            IEnumerable<ISelectableValue> selectedElectableList = MethodHelper.AsSelectable(
                        selectedElementTypes.Select(e => (e.Key, $"{FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(e.FacetType, _context.Storage)} -> {FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(e, _context.Storage)}")),
                    e => e.Item1 ?? "",
                    e => e.Item2).OrderBy(e => FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(e, _context.Storage));

            return AttributeSelectionFilterUtility.GetAllUniqueSelectableValues(selectedElectableList ?? Enumerable.Empty<ISelectableValue>());
        }
        #endregion

        #region Methods

        /// <summary>
        /// An extension point for subclasses to narrow the element types further. By default it
        /// keeps all of them.
        /// </summary>
        protected virtual bool Filter(IContext context, ElementType elementType) => true;

        #endregion

        #region Fields

        private readonly IContext _context;

        #endregion

    }
}
