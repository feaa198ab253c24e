/*
 * Offers six role attribute keys with localized titles as checkbox choices and turns the selected
 * keys into view filters. Candidates are the same six suggestions, narrowed by a case-insensitive
 * substring match of the typed text against each title. GetViewFilter builds one
 * ViewAttributeFilter per selected key and joins several with Or, and the filter applies to every
 * view.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
	public class UserRoleFilter : IFacetViewFilter
	{
		public FacetViewFilterType FilterType
		{
			get { return FacetViewFilterType.CheckBoxList; }
		}

		public IEnumerable<FacetViewFilterCandidate> GetCandidates(FacetViewSelection selection, string filterText)
		{
			// Blank filter text keeps all six entries; otherwise "adm" keeps any entry whose
			// localized title contains "adm" in any case.
			return GetSuggestions(selection).Where(x => string.IsNullOrWhiteSpace(filterText) || x.Title.IndexOf(filterText, System.StringComparison.OrdinalIgnoreCase) >= 0);
		}

		/// <summary>
		/// Each candidate's key is the role attribute name, and its title is looked up under
		/// "AttributeType." plus that name. The iterator runs only when enumerated, so the
		/// selection is read at that point.
		/// </summary>
		public IEnumerable<FacetViewFilterCandidate> GetSuggestions(FacetViewSelection selection)
		{
			yield return new FacetViewFilterCandidate("ATX_ROLE_VIEWER", FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable("AttributeType.ATX_ROLE_VIEWER"), selection.Token.Context.Storage, null, CultureVariant.Standard));
			yield return new FacetViewFilterCandidate("ATX_ROLE_EDITOR", FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable("AttributeType.ATX_ROLE_EDITOR"), selection.Token.Context.Storage, null, CultureVariant.Standard));
			yield return new FacetViewFilterCandidate("ATX_ROLE_APPROVER", FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable("AttributeType.ATX_ROLE_APPROVER"), selection.Token.Context.Storage, null, CultureVariant.Standard));
			yield return new FacetViewFilterCandidate("ATX_ROLE_ANALYZER", FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable("AttributeType.ATX_ROLE_ANALYZER"), selection.Token.Context.Storage, null, CultureVariant.Standard));
			yield return new FacetViewFilterCandidate("ATX_ROLE_ARCHITECT", FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable("AttributeType.ATX_ROLE_ARCHITECT"), selection.Token.Context.Storage, null, CultureVariant.Standard));
			yield return new FacetViewFilterCandidate("ATX_ROLE_ADMINISTRATOR", FrameworkServicesLocalizationUtility.GetLocalizedDisplayName(FrameworkServicesLocalizationUtility.AsLocalizable("AttributeType.ATX_ROLE_ADMINISTRATOR"), selection.Token.Context.Storage, null, CultureVariant.Standard));
		}

		public ViewFilter GetViewFilter(ContextToken token, string value)
		{
			// Null becomes an empty string and empty keys are dropped, so no selected role yields no
			// filter. Filters are rebuilt on each enumeration.
			var filters = (value ?? string.Empty).Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => new ViewAttributeFilter(x, true));
			// "ATX_ROLE_EDITOR" returns that single filter; "ATX_ROLE_EDITOR,ATX_ROLE_VIEWER"
			// falls through to an Or of two filters.
			if (filters.One())
			{
				return filters.First();
			}
			// Reached when no role is selected.
			if (filters.IsEmpty())
			{
				return null;
			}
			return new Or(filters);
		}

		public bool IsApplicable(ContextToken token)
		{
			// The role choices do not depend on the view's element types or the token.
			return true;
		}
	}
}
