/*
 * Builds a check-box facet filter whose candidates are the selectable values of one configured
 * attribute, collected across the entity types behind the view's filterable element types.
 * Candidates and suggestions share GetSelectionValueList, which deduplicates value keys, filters
 * by display text and stops at a fixed limit. Selected keys come back through GetViewFilter as
 * "contains" conditions on the attribute name, joined by Or when several are chosen.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
	public class SelectionValueFilter : IFacetViewFilter
	{
		private readonly IContext _context;

		private readonly int _numberOfCandidates;

		/// <summary>
		/// Attribute name from the "Attribute" setting; null makes GetCandidates and GetSuggestions
		/// return empty and IsApplicable return false.
		/// </summary>
		private readonly string _selectionAttributeType;

		public SelectionValueFilter(IContext context, FacetViewFilterSetting setting)
		{
			_context = context;
			_selectionAttributeType = (setting.TryGetValue("Attribute", out var value) ? value.Value : null);
			// Caps the candidate list; the limit is not configurable through the setting.
			_numberOfCandidates = 15;
		}

		public FacetViewFilterType FilterType => FacetViewFilterType.CheckBoxList;

		public IEnumerable<FacetViewFilterCandidate> GetCandidates(FacetViewSelection selection, string filterText)
		{
			if (selection == null)
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			if (_selectionAttributeType == null)
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			return GetSelectionValueList(selection, filterText);
		}

		public IEnumerable<FacetViewFilterCandidate> GetSuggestions(FacetViewSelection selection)
		{
			if (selection == null)
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			if (_selectionAttributeType == null)
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			return GetSelectionValueList(selection, null);
		}

		public ViewFilter GetViewFilter(ContextToken token, string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}
			// A non-blank value always yields at least one part, so one part gives a single filter
			// and "a,b" gives Or(a, b); parts are not trimmed.
			string[] array = value.Split(',');
			if (LinqUtility.OneOrEmpty(array))
			{
				return new ViewAttributeFilter(_selectionAttributeType, array.FirstOrDefault(), ViewAttributeFilter.ViewAttributeFilterOperator.Contains);
			}
			return new Or(from v in array
				select new ViewAttributeFilter(_selectionAttributeType, v, ViewAttributeFilter.ViewAttributeFilterOperator.Contains));
		}

		public bool IsApplicable(ContextToken token)
		{
			// Applies only if at least one element type's primary entity type declares the
			// attribute; without an attribute name it does not apply.
			return _selectionAttributeType != null && token.FacetView.GetElementTypes().Any((ElementType e) => RuleSetHelper.GetPrimaryMappedEntityType(e, token.Context).AttributeTypes.ContainsKey(_selectionAttributeType));
		}

		private IEnumerable<FacetViewFilterCandidate> GetSelectionValueList(FacetViewSelection selection, string filterText)
		{
			// Without filter text only the initial element types are scanned; any text widens the
			// scan to all filterable element types.
			IEnumerable<ElementType> filterableElementTypes = (string.IsNullOrWhiteSpace(filterText) ? selection.FacetView.DataSource.GetInitialFilterableElementTypes(selection.Token) : selection.FacetView.DataSource.GetAllFilterableElementTypes(selection.Token));
			if (LinqUtility.IsEmpty(filterableElementTypes))
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			HashSet<string> hashSet = new HashSet<string>();
			List<FacetViewFilterCandidate> list = new List<FacetViewFilterCandidate>();
			// Element types sharing an entity type are visited once, in hash-set order.
			foreach (string entityType in (from t in filterableElementTypes
				select t.PrimaryMapping.EntityTypeString).ToHashSet())
			{
				// Entity types the method cannot resolve are skipped; the attribute lookup repeats
				// per entity type and skips the same way when it fails.
				if (!(MethodHelper.FindEntityType(_context.Method, entityType) is IEntityType foundEntityType) || !(MethodHelper.GetAttributeType(_context.Method, _selectionAttributeType) is IAttributeType attributeType))
				{
					continue;
				}
				foreach (KeyValuePair<string, ISelectableValue> item in attributeType.CompleteSelectableValues(foundEntityType))
				{
					// Keys are recorded before the text check, so a key seen once is never
					// reconsidered for a later entity type.
					if (hashSet.Contains(item.Key))
					{
						continue;
					}
					hashSet.Add(item.Key);
					string localizedDisplayName = item.Value.GetLocalizedDisplayName(_context.Storage, null, CultureVariant.Standard, null) ?? string.Empty;
					// Case-insensitive substring match on the localized name: "red" accepts "Red"
					// and "Dark red" but not "Blue".
					if (!string.IsNullOrWhiteSpace(filterText) && !localizedDisplayName.Contains(filterText, StringComparison.CurrentCultureIgnoreCase))
					{
						continue;
					}
					list.Add(new FacetViewFilterCandidate(item.Key, localizedDisplayName));
					// With 15 matches the inner loop stops and the check below ends the outer
					// loop, so which values survive depends on enumeration order, not on the
					// alphabetical sort applied afterwards.
					if (list.Count >= _numberOfCandidates)
					{
						break;
					}
				}
				if (list.Count >= _numberOfCandidates)
				{
					break;
				}
			}
			return list.OrderBy((FacetViewFilterCandidate x) => x.Title);
		}
	}
}
