/*
 * Supplies the selectable values for an attribute that picks a facet type. It offers only facet
 * types with at least one ordered element type that has digital documents enabled. Both methods
 * read the rules of the current context and turn facet types into localized selectables keyed by
 * type name. Display name, description and tooltip come from the context storage. Once the entity
 * has a value, FilterSelection offers only that one type; otherwise the list is sorted by
 * localized display name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using IAttributeSelectionFilter = Evvitor.Base.Framework.Method.IAttributeSelectionFilter;
using IContext = Evvitor.Base.Framework.Services.ContextService.IContext;
using IContextService = Evvitor.Base.Framework.Services.ContextService.IContextService;
using IEntity = Evvitor.Base.Framework.IEntity;
using IEntityType = Evvitor.Base.Framework.Method.IEntityType;
using Rules = Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Rules;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class DocumentTemplateFacetSelectionFilter : IAttributeSelectionFilter
  {
    private readonly IContextService _contextService;

    /// <summary>
    /// The context service is resolved once here; the current context is read again on each call.
    /// </summary>
    public DocumentTemplateFacetSelectionFilter()
    {
      this._contextService = ServiceLocator.Current.GetService<IContextService>();
    }

    public bool IsNullable => false;

    public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
      IEntityType entityType,
      IEntity entity,
      string type,
      ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
    {
      IContext context = this._contextService?.Current;
      // Without a current context an empty dictionary is returned, while missing rules below yield
      // null, so callers get two different empty results.
      if (context == null)
        return Enumerable.Empty<ISelectableValue>().ToDictionary<ISelectableValue, string>(x => x.Key).AsReadOnly<string, ISelectableValue>();
      Rules rules = context.Rules;
      if (rules == null)
        return null;
      // If two facets have types with the same Name, ToDictionary throws on the duplicate key.
      return rules.Facets.Select<KeyValuePair<string, Facet>, FacetType>(f => f.Value.Type).Where<FacetType>(ft => ft.OrderedElementTypes.Any<ElementType>(e => e.DigitalDocumentEnabled)).AsLocalizedSelectable<FacetType>(ft => ft.Name, (ft, c) => ft.GetLocalizedDisplayName(context.Storage, c), (ft, c) => ft.GetLocalizedDescription(context.Storage, c), (ft, c) => ft.GetLocalizedToolTip(context.Storage, c)).ToDictionary<ISelectableValue, string>(x => x.Key).AsReadOnly<string, ISelectableValue>();
    }

    public IEnumerable<ISelectableValue> FilterSelection(
      IEntity entity,
      string type,
      IEnumerable<ISelectableValue> baseSelection)
    {
      IContext context = this._contextService?.Current;
      if (context == null || entity == null)
        return Enumerable.Empty<ISelectableValue>();
      // The attribute named by type holds the stored facet type name.
      string currentValue = entity.GetAttributeValue<string>(type, CultureInfo.InvariantCulture);
      if (currentValue != null)
      {
        Rules rules = context.Rules;
        if (rules == null)
          return null;
        // Matches by exact name without the digital-document check, so an existing value stays
        // selectable even if its type would no longer qualify.
        return rules.Facets.Select<KeyValuePair<string, Facet>, FacetType>(f => f.Value.Type).Where<FacetType>(ft => ft.Name == currentValue).AsLocalizedSelectable<FacetType>(ft => ft.Name, (ft, c) => ft.GetLocalizedDisplayName(context.Storage, c), (ft, c) => ft.GetLocalizedDescription(context.Storage, c), (ft, c) => ft.GetLocalizedToolTip(context.Storage, c));
      }
      Rules rules1 = context.Rules;
      if (rules1 == null)
        return null;
      // Sorting uses the display name obtained without an explicit culture, while each entry still
      // localizes per requested culture.
      return rules1.Facets.Select<KeyValuePair<string, Facet>, FacetType>(f => f.Value.Type).Where<FacetType>(ft => ft.OrderedElementTypes.Any<ElementType>(e => e.DigitalDocumentEnabled)).OrderBy<FacetType, string>(ft => ft.GetLocalizedDisplayName(context.Storage)).AsLocalizedSelectable<FacetType>(ft => ft.Name, (ft, c) => ft.GetLocalizedDisplayName(context.Storage, c), (ft, c) => ft.GetLocalizedDescription(context.Storage, c), (ft, c) => ft.GetLocalizedToolTip(context.Storage, c));
    }
  }
}
