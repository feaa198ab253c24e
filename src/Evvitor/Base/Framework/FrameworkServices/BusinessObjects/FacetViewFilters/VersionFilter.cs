/*
 * Offers version filtering over facet views whose element types take part in a versioning release
 * cycle. GetCandidates and GetSuggestions both query storage for groups of the major and minor
 * version attributes, keep the leading groups and turn them into sorted "major.minor" candidates;
 * GetCandidates also narrows them to the typed text. Viewer and Access roles are offered only
 * versions whose minor part is zero. GetViewFilter turns a comma separated list of selected
 * versions back into attribute filters on both version attributes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
    /// <summary>
    /// Represents a filter that finds available version values in the given instance.
    /// </summary>
    public class VersionFilter : IFacetViewFilter
    {
        /// <summary>
        /// Caps how many storage groups are taken before any filtering, so fewer candidates than
        /// this can remain.
        /// </summary>
        private readonly int _numberOfSuggestions = 20;

        /// <summary>
        /// Gets the type of this filter. 
        /// </summary>
        /// <value>The type of this filter.</value>
        public FacetViewFilterType FilterType => FacetViewFilterType.CheckBoxList;

        /// <summary>
        /// Returns a sequence of candidates for a query given the specified selection.
        /// </summary>
        /// <param name="selection">Specification of the query.</param>
        /// <param name="filterText">The text to filter by.</param>
        /// <returns>The sequence of candidates.</returns>
        public IEnumerable<FacetViewFilterCandidate> GetCandidates(FacetViewSelection selection, string filterText)
        {
            if (selection == null)
            {
                return Enumerable.Empty<FacetViewFilterCandidate>();
            }

            int filterMajor = 0;
            // Version.TryParse needs at least two parts, so "2.1" fills filterVersion, while "2"
            // fails it and falls back to the integer parse, giving filterMajor 2 and leaving
            // filterVersion null; null or other text returns nothing.
            if (!Version.TryParse(filterText, out var filterVersion) && !int.TryParse(filterText, out filterMajor))
            {
                return Enumerable.Empty<FacetViewFilterCandidate>();
            }

            var types = selection.FacetView.DataSource.GetInitialFilterableElementTypes(selection.Token);
            if (types.IsEmpty())
            {
                return Enumerable.Empty<FacetViewFilterCandidate>();
            }

            // Element types come from each primary mapping only, while entity types gather every
            // ordered mapping with duplicates removed.
            var elementTypes = types.Select(t => t.PrimaryMapping.EntityTypeString).ToHashSet();
            var entityTypes = types.SelectMany(t => t.OrderedMappings).Select(m => m.EntityType).Distinct().ToArray();
            var attributeOrder = new[] {"AT_MAJOR_VERSION", "AT_MINOR_VERSION"};

            // The attribute order makes each group key a pair of major then minor version values.
            var query = new EntityGroupQuery(entityTypes, elementTypes, attributeOrder, null, null, CultureInfo.InvariantCulture, true);

            if (!selection.Token.Context.Storage.Execute(query))
            {
                return Enumerable.Empty<FacetViewFilterCandidate>();
            }

            // Take runs before Where, so only the top groups by the second tuple item are
            // filtered. With text "2", keys ["2","0"] and ["2","3"] both pass; with "2.3" only
            // ["2","3"] passes, since both parts must match.
            var result = query.Result.OrderByDescending(t => t.Item2)
                .Take(_numberOfSuggestions)
                .Select(t => t.Item1 as string[])
                .Where(s => s != null && s.Length == 2 && int.TryParse(s[0], out var major) &&
                            int.TryParse(s[1], out var minor) && (filterVersion == null && filterMajor == major ||
                                                                  filterVersion != null && major == filterVersion.Major &&
                                                                  minor == filterVersion.Minor) &&
                            (!selection.Token.Role.In(Role.Viewer, Role.Access) || minor == 0))
                .Select(s => s[0] + "." + s[1]);

            // Strings sort with the default string comparer, so "10.0" is placed before "9.1".
            var candidates = result
                .OrderBy(x => x)
                .Select(v => new FacetViewFilterCandidate(v, v))
                .ToList();

            return candidates;
        }

        /// <summary>
        /// Gets the suggestions for the specified selection.
        /// </summary>
        /// <param name="selection">Specification of the query.</param>
        /// <returns>The candidates.</returns>
        public IEnumerable<FacetViewFilterCandidate> GetSuggestions(FacetViewSelection selection)
        {
            if (selection == null)
            {
                return Enumerable.Empty<FacetViewFilterCandidate>();
            }

            var types = selection.FacetView.DataSource.GetInitialFilterableElementTypes(selection.Token);
            if (types.IsEmpty())
            {
                return Enumerable.Empty<FacetViewFilterCandidate>();
            }

            var elementTypes = types.Select(t => t.PrimaryMapping.EntityTypeString).ToHashSet();
            var entityTypes = types.SelectMany(t => t.OrderedMappings).Select(m => m.EntityType).Distinct().ToArray();
            var attributeOrder = new[] {"AT_MAJOR_VERSION", "AT_MINOR_VERSION"};

            var query = new EntityGroupQuery(entityTypes, elementTypes, attributeOrder, null, null, CultureInfo.InvariantCulture, true);

            if (!selection.Token.Context.Storage.Execute(query))
            {
                return Enumerable.Empty<FacetViewFilterCandidate>();
            }

            // Unlike GetCandidates, no text narrowing or integer check is done, and the role rule
            // compares the minor part to the literal "0".
            var result = query.Result.OrderByDescending(t => t.Item2)
                .Take(_numberOfSuggestions)
                .Select(t => t.Item1 as string[])
                .Where(s => s != null && s.Length == 2 &&
                            (!selection.Token.Role.In(Role.Viewer, Role.Access) || s[1] == "0"))
                .Select(s => s[0] + "." + s[1]);

            var candidates = result
                .OrderBy(x => x)
                .Select(v => new FacetViewFilterCandidate(v, v))
                .ToList();

            return candidates;
        }

        /// <summary>
        /// Returns a new filter for a selection given the filter value in <paramref name="value"/>.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="value">The filter value.</param>
        /// <returns>The created filter.</returns>
        public ViewFilter GetViewFilter(ContextToken token, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Entries that Version.TryParse rejects are dropped, so "1.0,abc,2.1" yields two
            // major/minor pairs and a bare "3" yields none.
            var filters = value.Split(new[] {","}, StringSplitOptions.RemoveEmptyEntries)
                .Select(v =>
                {
                    if (!Version.TryParse(v, out var version))
                    {
                        return null;
                    }

                    return version;
                })
                .ExcludeNullValues()
                .Select(version => new And(new ViewFilter[]
                {
                    new ViewAttributeFilter("AT_MAJOR_VERSION", version.Major),
                    new ViewAttributeFilter("AT_MINOR_VERSION", version.Minor)
                }));

            // A single pair is returned directly; otherwise the pairs are combined with Or, which
            // receives an empty sequence when no entry parsed.
            if (filters.One())
            {
                return filters.First();
            }

            return new Or(filters);
        }

        /// <summary>
        /// Is the filter applicable?
        /// </summary>
        /// <param name="token">The token to use when checking the applicability.</param>
        /// <returns>true if the filter applicable; false otherwise.</returns>
        public bool IsApplicable(ContextToken token)
        {
            if (token == null)
            {
                return false;
            }

            // True when any element type maps to an entity type whose release cycle supports
            // versions; a null release cycle counts as false.
            var elementTypes = token.FacetView.GetElementTypes();
            return elementTypes.Select(e => RuleSetHelper.GetPrimaryMappedEntityType(e, token.Context).Name)
                .ExcludeNullValues()
                .Any(t => token.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleElementType(t)?.SupportsVersions ?? false);
        }
    }
}
