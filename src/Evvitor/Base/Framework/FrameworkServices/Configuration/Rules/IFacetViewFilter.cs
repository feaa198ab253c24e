/*
 * A filter control. FilterType names its control kind, GetCandidates and GetSuggestions list
 * candidates with and without filter text, GetViewFilter turns a string value into a ViewFilter,
 * and IsApplicable checks a token.
 */
using System.Collections.Generic;


namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Rules
{
	public interface IFacetViewFilter
	{
		FacetViewFilterType FilterType { get; }

		IEnumerable<FacetViewFilterCandidate> GetCandidates( FacetViewSelection selection, string filterText );
		IEnumerable<FacetViewFilterCandidate> GetSuggestions( FacetViewSelection selection );
		ViewFilter GetViewFilter( ContextToken token, string value );
		bool IsApplicable( ContextToken token );
	}
}
