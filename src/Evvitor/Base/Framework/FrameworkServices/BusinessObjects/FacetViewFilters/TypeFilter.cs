/*
 * Builds a check-box facet filter for choosing element types: candidates are the data source's
 * filterable element types titled by localized name, and selections become a ViewTypeFilter over
 * entity type keys. GetCandidates and GetSuggestions differ only in the source list, filterable
 * types for the given text versus the initial ones. GetViewFilter maps each selected element type
 * to its primary entity type, swapping in a release-cycle version or container type where one
 * exists.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
	public class TypeFilter : IFacetViewFilter
	{
		public FacetViewFilterType FilterType => FacetViewFilterType.CheckBoxList;

		public IEnumerable<FacetViewFilterCandidate> GetCandidates(FacetViewSelection selection, string filterText)
		{
			if (selection == null)
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			// Titles are grouped; when two or more element types share one title, each becomes
			// "Title (facet type name)" so the boxes can be told apart, while unique titles stay
			// bare; all results are sorted by title.
			return from e in selection.Token.FacetView.DataSource.GetFilterableElementTypes(selection.Token, filterText)
				select new
				{
					ElementType = e,
					Title = e.GetLocalizedDisplayName(selection.Token.Context.Storage, null, CultureVariant.Standard, string.Empty)
				} into e
				group e by e.Title into e
				select e.ToList() into e
				select (!LinqUtility.OneOrEmpty(e)) ? from x in e
					select new FacetViewFilterCandidate(x.ElementType.Key, x.Title + " (" + x.ElementType.FacetType.GetLocalizedDisplayName(selection.Token.Context.Storage, null, CultureVariant.Standard, null) + ")") : e.Select((x) => new FacetViewFilterCandidate(x.ElementType.Key, x.Title)) into e
				from f in e
				orderby f.Title
				select f;
		}

		public IEnumerable<FacetViewFilterCandidate> GetSuggestions(FacetViewSelection selection)
		{
			if (selection == null)
			{
				return Enumerable.Empty<FacetViewFilterCandidate>();
			}
			// Same shaping as GetCandidates, but over the initial filterable element types and
			// without filter text.
			return from e in selection.Token.FacetView.DataSource.GetInitialFilterableElementTypes(selection.Token)
				select new
				{
					ElementType = e,
					Title = e.GetLocalizedDisplayName(selection.Token.Context.Storage, null, CultureVariant.Standard, string.Empty)
				} into e
				group e by e.Title into e
				select e.ToList() into e
				select (!LinqUtility.OneOrEmpty(e)) ? from x in e
					select new FacetViewFilterCandidate(x.ElementType.Key, x.Title + " (" + x.ElementType.FacetType.GetLocalizedDisplayName(selection.Token.Context.Storage, null, CultureVariant.Standard, null) + ")") : e.Select((x) => new FacetViewFilterCandidate(x.ElementType.Key, x.Title)) into e
				from f in e
				orderby f.Title
				select f;
		}

		public ViewFilter GetViewFilter(ContextToken token, string value)
		{
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}
			bool versionTypeRequired = FacetViewFilterUtility.IsVersionTypeRequired(token);
			List<string> list = new List<string>();
			// Empty entries are dropped, so "a,,b" yields two keys.
			string[] array = value.Split(new string[1] { "," }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string elementTypeKey in array)
			{
				// Unknown element type keys produce null here and are skipped; if every key is
				// skipped an empty type filter is still returned.
				string text = token.Context.RuleSet.GetElementType(elementTypeKey)?.GetPrimaryMappedEntityType(token.Context).Key;
				if (text != null)
				{
					if (!token.Context.Behaviours.ReleaseBehaviour.TryGetReleaseCycleElementType(text, out var releaseCycleElementType))
					{
						list.Add(text);
						continue;
					}
					// When a version type is required, the version type is used; otherwise the
					// container type, falling back to the version type when it is null.
					list.Add(versionTypeRequired ? releaseCycleElementType.VersionType : (releaseCycleElementType.ElementContainerType ?? releaseCycleElementType.VersionType));
				}
			}
			return new ViewTypeFilter(list);
		}

		public bool IsApplicable(ContextToken token)
		{
			// Applies when the view has zero or at least two element types; with exactly one,
			// choosing a type would change nothing.
			return !token.FacetView.GetElementTypes().One();
		}
	}
}
