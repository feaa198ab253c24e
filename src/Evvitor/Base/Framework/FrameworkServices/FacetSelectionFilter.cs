/*
 * Builds the list of facets offered as choices for an attribute. The base selection is ignored;
 * the list comes from the current context's facet rules instead. The constructor reads the allowed
 * facet keys, groups and type kinds from settings. Missing keys or null settings give empty sets
 * and the Business kind. FilterSelection keeps each facet that passes any one of four tests and
 * wraps it in a FacetSelectableValue. The results are sorted by localized display name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

using IEntity = Evvitor.Base.Framework.IEntity;
using ISelectableValue = Evvitor.Base.Framework.Method.ISelectableValue;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class FacetSelectionFilter : IAttributeSelectionFilter
  {
    #region Fields

    private readonly HashSet<string> _allowedFacetGroups;
    private readonly HashSet<string> _allowedFacets;
    private readonly HashSet<FacetTypeKind> _allowedFacetTypeKinds;
    private readonly IContextService _contextService;

    #endregion

    #region Initialization

    public FacetSelectionFilter(IContext context, SettingsBase settings)
    {
      // The context service is resolved once here, while FilterSelection reads its Current context
      // on every call.
      _contextService = ServiceLocator.Current.GetService<IContextService>();
      if (settings != null)
      {
        _allowedFacets = settings.TryGetValue("AllowedFacets", out KeyValueSetting setting)
                           ? setting.SplitValueToHashSet()
                           : new HashSet<string>();

        _allowedFacetGroups = settings.TryGetValue("AllowedFacetGroups", out setting)
                                ? setting.SplitValueToHashSet()
                                : new HashSet<string>();

        // With no AllowedFacetTypeKinds setting, only Business facets pass the kind test, matching
        // the null-settings default.
        _allowedFacetTypeKinds = settings.TryGetValue("AllowedFacetTypeKinds", out setting)
                                   ? setting.ValuesToEnum<FacetTypeKind>()
                                   : new HashSet<FacetTypeKind> { FacetTypeKind.Business };
      }
      else
      {
        _allowedFacets = new HashSet<string>();
        _allowedFacetGroups = new HashSet<string>();
        _allowedFacetTypeKinds = new HashSet<FacetTypeKind> { FacetTypeKind.Business };
      }
    }

    #endregion

    #region Implementation of IAttributeSelectionFilter

    public bool IsNullable => true;

    public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
      IEntityType entityType,
      IEntity entity,
      string type,
      ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
    {
      return baseDictionary;
    }

    public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
    {
      IContext context = _contextService?.Current;
      // The entity's stored value is read so that the facet already chosen stays in the list even
      // if no other test admits it.
      string attributeValue = StorageUtility.GetAttributeValue<string>(entity, type, CultureInfo.InvariantCulture);
      // A facet passes if its kind is allowed, if its key is listed and its feature is null or
      // activated, if its group is listed, or if it is the current value. For example, a listed
      // key whose type has FeatureId "X" stays only while ActivatedFeatures contains "X". If Rules
      // is null, the result is empty.
      return context.Rules?.Facets.Where(
              f =>
                f.Value.Type.Kind.In(_allowedFacetTypeKinds)
                || (_allowedFacets.Any()
                    && _allowedFacets.Contains(f.Key)
                    && (!(f.Value.Type.FeatureId != null) || context.ActivatedFeatures.Contains(f.Value.Type.FeatureId)))
                || (_allowedFacetGroups.Any()
                    && _allowedFacetGroups.Contains(f.Value.Type.GroupKey))
                || f.Key == attributeValue)
                     .Select(f => new FacetSelectableValue(f.Value, context))
                     .OrderBy(f => f.GetLocalizedDisplayName(context.Storage))
             ?? Enumerable.Empty<ISelectableValue>();
    }

    #endregion

    /// <summary>
    /// Presents a facet as a selectable value; both Key and Name come from the facet type's name.
    /// </summary>
    private class FacetSelectableValue : ISelectableValue
    {
      #region Fields

      private readonly Facet _facet;
      private IContext _context;

      #endregion

      #region Initialization

      public FacetSelectableValue(Facet facet, IContext context)
      {
        _facet = facet;
        _context = context;
      }

      #endregion

      #region Implementation of IEquatable<ISelectableValue>

      public bool Equals(ISelectableValue other)
      {
        // Values of other ISelectableValue implementations never compare equal, even when their
        // keys match.
        return other != null && other is FacetSelectableValue && Key.Equals(other.Key);
      }

      #endregion

      #region Implementation of ISelectableValue

      public string Key => _facet.Type.Name;

      public string Name => _facet.Type.Name;

      #endregion

      #region Implementation of IRequiredLicense

      public string RequiredLicense => null;

      #endregion

      #region Implementation of ISelectableValue

      public int SortOrder => 0;

      #endregion

      #region Implementation of ISelectableValue

      public IAttributeSymbol Symbol => null;

      #endregion

      #region Implementation of ILocalizedDisplayName

      /// <summary>
      /// The facet type's text key is passed through here.
      /// </summary>
      public string TextKey => _facet.Type.TextKey;

      #endregion
    }
  }
}
