/*
 * Offers users linked to the listed items through a configured relation attribute as checkbox
 * filter choices, and turns selected user keys into view filters. GetCandidates and GetSuggestions
 * both run an EntityGroupQuery over the data source's filterable element types, grouped by that
 * attribute, and trim '|' from the returned group keys. Candidates are users from the "Users"
 * facet whose first or last name starts with the typed text and who appear among those keys.
 * GetViewFilter maps each selected key to a test on the same attribute, and IsApplicable checks
 * that the attribute exists on the view's types.
 */
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
	public class RelatedUserFilter : IFacetViewFilter
	{
		private const string ME_TEXT_KEY = "FilterMe";
		private const string UNASSIGNED_TEXT_KEY = "FilterCategoryUnassigned";
		/// <summary>
		/// Fixed key for the "unassigned" choice; GetViewFilter turns it into an IsNullOrWhitespace
		/// test on the attribute instead of an equality test.
		/// </summary>
		private const string UNASSIGNED_USER_ORIGIN_KEY = "9014A9F9-13C2-4CC8-B990-FF38921D59CB";
		/// <summary>
		/// Both limits are fixed at 15 by the constructor; GetCandidates loads up to 150 users (15
		/// * 10) before narrowing them to related ones.
		/// </summary>
		private readonly int _numberOfCandidates;
		private readonly int _numberOfSuggestions;
		/// <summary>
		/// Null when the setting has no "Attribute" entry; then both candidate lookups return
		/// nothing and IsApplicable is false.
		/// </summary>
		private readonly string _relationAttributeType;

		public RelatedUserFilter(FacetViewFilterSetting setting)
		{
			_relationAttributeType = setting.TryGetValue("Attribute", out Evvitor.Base.Framework.Configuration.KeyValueSetting keyValueSetting) ? keyValueSetting.Value : null;
			_numberOfSuggestions = 15;
			_numberOfCandidates = 15;
		}

		public FacetViewFilterType FilterType
		{
			get { return FacetViewFilterType.CheckBoxList; }
		}

		public IEnumerable<FacetViewFilterCandidate> GetCandidates(FacetViewSelection selection, string filterText)
		{
			// Blank filter text yields no candidates, as does a context without a "Users" facet,
			// whose token is needed to search users.
			if (selection == null || string.IsNullOrWhiteSpace(filterText) || !selection.Token.Context.Rules.Facets.TryGetValue("Users", out Facet allUsersFacet))
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			ContextToken allUserContextToken = ContextToken.CreateFacetContextToken(selection.Token, allUsersFacet);
			if (_relationAttributeType == null)
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			// get Element Types from data source
			IEnumerable<ElementType> elementTypes = selection.FacetView.DataSource.GetInitialFilterableElementTypes(selection.Token);
			if (elementTypes.IsEmpty())
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			HashSet<string> elementTypesNames = elementTypes.Select(t => t.PrimaryMapping.EntityTypeString).ToHashSet();
			// Entity types come from every mapping of every element type, de-duplicated, so the
			// query covers all storage types behind the listed items.
			Type[] facetElementTypeEntityTypes = elementTypes.SelectMany(t => t.OrderedMappings).Select(m => m.EntityType).Distinct().ToArray();
			EntityGroupQuery pq = new EntityGroupQuery(facetElementTypeEntityTypes,
														elementTypesNames,
														_relationAttributeType,
														null,
														null,
														CultureInfo.InvariantCulture, true);
			if (!selection.Token.Context.Storage.Execute(pq))
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			// Group keys are trimmed of '|', so "|abc|" becomes "abc", and null or empty keys are
			// dropped; only membership in this set is used later.
			HashSet<string> originKeys = pq.Result
							   .OrderByDescending(t => t.Item2)
							   .Select(t => t.Item1 as string)
							   .Select(s => s?.Trim('|'))
							   .Where(s => !string.IsNullOrEmpty(s)).ToHashSet();

			if (originKeys.IsEmpty())
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			// Fetches users whose last or first name starts with the filter text. Ten times the
			// candidate limit is fetched because many matches may be unrelated to the listed
			// items.
			IEnumerable<Evvitor.Base.Framework.BusinessObjects.ProxyBase> proxies = allUserContextToken.FacetView.DataSource.GetProxies(allUserContextToken,
															   null,
															   Paging.Limit(_numberOfCandidates * 10),
															   null,
															   new Or(new ViewAttributeFilter("ATX_LAST_NAME", filterText, ViewAttributeFilter.ViewAttributeFilterOperator.StartsWith),
																new ViewAttributeFilter("ATX_FIRST_NAME", filterText, ViewAttributeFilter.ViewAttributeFilterOperator.StartsWith)),
															   Evvitor.Base.Framework.Storage.LastVersionStrategy.DetectFromRole);
			// Keeps only users found among the grouped keys, stops at 15, drops proxies whose
			// primary entity is not an IUser, and builds each candidate from the display name and
			// a profile image URL of size 24.
			return proxies.Where(u => originKeys.Contains(u.OriginKey)).Take(_numberOfCandidates).Select(u => u.PrimaryEntity)
										.OfType<Evvitor.Base.Framework.IUser>()
										.Select(u => new FacetViewFilterCandidate(u.OriginKey, StorageUtility.GetDisplayName(u, null), StorageUtility.GetUserProfileImageUrl(u, 24)));
		}

		/// <summary>
		/// Offers the current user and "unassigned" first, then the users linked most often to the
		/// listed items through the relation attribute, at most as many as the suggestion limit.
		/// </summary>
		public IEnumerable<FacetViewFilterCandidate> GetSuggestions(FacetViewSelection selection)
		{
			if (selection == null || _relationAttributeType == null)
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			var storage = selection.Token.Context.Storage;
			string myOriginKey = selection.Token.User.OriginKey;
			var suggestions = new List<FacetViewFilterCandidate>
			{
				new FacetViewFilterCandidate(myOriginKey, ME_TEXT_KEY.AsLocalizable().GetLocalizedDisplayName(storage)),
				new FacetViewFilterCandidate(UNASSIGNED_USER_ORIGIN_KEY, UNASSIGNED_TEXT_KEY.AsLocalizable().GetLocalizedDisplayName(storage))
			};
			IEnumerable<ElementType> elementTypes = selection.FacetView.DataSource.GetInitialFilterableElementTypes(selection.Token);
			if (elementTypes.IsEmpty())
			{
				// With no filterable element types, only the current user and the unassigned entry
				// are offered.
				return suggestions;
			}
			HashSet<string> elementTypesNames = elementTypes.Select(t => t.PrimaryMapping.EntityTypeString).ToHashSet();
			Type[] facetElementTypeEntityTypes = elementTypes.SelectMany(t => t.OrderedMappings).Select(m => m.EntityType).Distinct().ToArray();
			EntityGroupQuery pq = new EntityGroupQuery(facetElementTypeEntityTypes, elementTypesNames, _relationAttributeType, null, null, CultureInfo.InvariantCulture, true);
			// A failed query still returns the two fixed entries.
			if (!storage.Execute(pq))
			{
				return suggestions;
			}
			// Group keys are trimmed of '|' as in GetCandidates; the current user is already listed.
			suggestions.AddRange(pq.Result
				.OrderByDescending(t => t.Item2)
				.Select(t => (t.Item1 as string)?.Trim('|'))
				.Where(s => !string.IsNullOrEmpty(s) && s != myOriginKey)
				.Distinct()
				.Take(_numberOfSuggestions)
				.Select(k => StorageUtility.LoadByOriginKey<Evvitor.Base.Framework.IUser>(storage, k))
				.Where(u => u != null)
				.Select(u => new FacetViewFilterCandidate(u.OriginKey, StorageUtility.GetDisplayName(u, null), StorageUtility.GetUserProfileImageUrl(u, 24))));
			// The list holds the two fixed entries plus at most 15 users; keys whose user cannot
			// be loaded are dropped after the limit is applied, so fewer may appear.
			return suggestions;
		}

		public ViewFilter GetViewFilter(ContextToken token, string value)
		{
			if (token == null)
				return null;
			if (string.IsNullOrEmpty(value))
			{
				return null;
			}

			// The value is a comma-separated list of origin keys, e.g. "a,b".
			string[] values = value.Split(',');
			if (values.Length == 0)
			{
				return null;
			}
			// One key gives a single filter, e.g. the unassigned key gives an IsNullOrWhitespace
			// test with an empty string; "a,b" gives an Or of two Equals filters.
			if (values.One())
			{
				string selectedValue = values.FirstOrDefault();
				return new ViewAttributeFilter(_relationAttributeType, selectedValue == UNASSIGNED_USER_ORIGIN_KEY ? string.Empty : selectedValue, selectedValue == UNASSIGNED_USER_ORIGIN_KEY ? ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace : ViewAttributeFilter.ViewAttributeFilterOperator.Equals);
			}
			else
			{
				var filters = values.Select(v => new ViewAttributeFilter(_relationAttributeType, v == UNASSIGNED_USER_ORIGIN_KEY ? string.Empty : v, v == UNASSIGNED_USER_ORIGIN_KEY ? ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace : ViewAttributeFilter.ViewAttributeFilterOperator.Equals));

				return new Or(filters);
			}
		}

		public bool IsApplicable(ContextToken token)
		{
			IEnumerable<ElementType> elementTypes = token.FacetView.GetElementTypes();
			// True only when the attribute is configured and at least one element type's primary
			// mapped entity type defines it.
			return _relationAttributeType != null && elementTypes.Any(e => RuleSetHelper.GetPrimaryMappedEntityType(e, token.Context).AttributeTypes.ContainsKey(_relationAttributeType));
		}
	}
}
