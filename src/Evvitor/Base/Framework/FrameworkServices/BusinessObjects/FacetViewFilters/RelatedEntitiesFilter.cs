using JetBrains.Annotations;

using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
    public class RelatedEntitiesFilter : IFacetViewFilter
    {
        private readonly int _numberOfSuggestions;
        private readonly string _relationAttributeType;

        public RelatedEntitiesFilter(FacetViewFilterSetting setting)
        {
            _relationAttributeType = setting.TryGetValue("Attribute", out var attribute) ? attribute.Value : null;
            // Fixed at 15, and only GetSuggestions uses this limit.
            _numberOfSuggestions = 15;
        }

        public FacetViewFilterType FilterType => FacetViewFilterType.CheckBoxList;

        private static IEnumerable<FacetViewFilterCandidate> GetFacetViewFilterCandidates(IEnumerable<string> originKeys, ContextToken token, string filterText = null)
        {
            var candidates = new List<FacetViewFilterCandidate>();

            foreach (var originKey in originKeys)
            {
                var entity = StorageUtility.LoadByOriginKey<IEntity>(token.Context.Storage, originKey);
                if (entity == null)
                    continue;

                // The last released version is preferred for the display name, and the loaded
                // entity is kept when no such version exists.
                var releaseEntity = token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(entity, token, LastVersionStrategy.DetectFromRole);
                entity = releaseEntity ?? entity;

                var displayName = StorageUtility.GetDisplayName(entity);

                // Discard empty (should not happen) and not matching entities
                if (string.IsNullOrEmpty(displayName))
                    continue;
                // Matching is a case-insensitive substring test on the display name, and a blank
                // filter text lets every entity through.
                if (!string.IsNullOrWhiteSpace(filterText) && !displayName.Contains(filterText, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Different group values can resolve to the same origin key, and this keeps only
                // the first entity loaded for that key.
                if (candidates.Find(c => c.Key == originKey) != null)
                    continue;

                candidates.Add(new FacetViewFilterCandidate(originKey, displayName));
            }

            // Candidates are returned sorted by title, so the frequency ranking of the keys only
            // decides which keys are loaded, not the order shown.
            return candidates.OrderBy(c => c.Title);
        }

        public IEnumerable<FacetViewFilterCandidate> GetCandidates(FacetViewSelection selection, [CanBeNull] string filterText)
        {
            // Typed text is required here, so a blank filter yields no candidates and untyped
            // choices come only from GetSuggestions.
            if (selection == null || string.IsNullOrWhiteSpace(filterText))
                return Enumerable.Empty<FacetViewFilterCandidate>();
            if (_relationAttributeType == null)
                return Enumerable.Empty<FacetViewFilterCandidate>(); // select related entities mode does not have related attribute type in setting

            var mappings = selection.FacetView.DataSource.GetInitialFilterableElementTypes(selection.Token);

            // During UI changes, the filterable element types can be empty
            if (mappings.IsEmpty())
                return Enumerable.Empty<FacetViewFilterCandidate>();

            // Create Command arguments
            var entityTypes = mappings.Select(t => t.PrimaryMapping.EntityTypeString).ToHashSet();
            var types = mappings.SelectMany(t => t.OrderedMappings).Select(m => m.EntityType).Distinct().ToArray();
            // The query groups the view's mapped entity types by the configured relation
            // attribute, and the result pairs each value with a count.
            var args = new EntityGroupQuery(types, entityTypes, _relationAttributeType, null, null, CultureInfo.InvariantCulture, true);
            var commandExecuted = selection.Token.Context.Storage.Execute(args);

            if (commandExecuted == false)
                return Enumerable.Empty<FacetViewFilterCandidate>();

            // we need to look up the strings in the image of object relational attribute
            // it would be better but not needed for now to pass the string value
            // but that would require a new command arg
            var page = args.Result.OrderByDescending(t => t.Item2)
                .Select(t => t.Item1 as string)
                .SelectMany(Configuration.RelatedEntitiesContext.GetOriginKeys)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ExcludeNullValues();

            return GetFacetViewFilterCandidates(page, selection.Token, filterText);
        }

        public IEnumerable<FacetViewFilterCandidate> GetSuggestions(FacetViewSelection selection)
        {
            if (selection == null)
                return Enumerable.Empty<FacetViewFilterCandidate>();
            if (_relationAttributeType == null)
                return Enumerable.Empty<FacetViewFilterCandidate>(); // select related entities mode does not have related attribute type in setting

            var mappings = selection.FacetView.DataSource.GetInitialFilterableElementTypes(selection.Token);

            // During UI changes, the filterable element types can be empty
            if (mappings.IsEmpty())
                return Enumerable.Empty<FacetViewFilterCandidate>();

            // Create Command arguments
            var entityTypes = mappings.Select(t => t.PrimaryMapping.EntityTypeString).ToHashSet();
            var types = mappings.SelectMany(t => t.OrderedMappings).Select(m => m.EntityType).Distinct().ToArray();
            var args = new EntityGroupQuery(types, entityTypes, _relationAttributeType, null, null, CultureInfo.InvariantCulture, true);
            var commandExecuted = selection.Token.Context.Storage.Execute(args);

            if (commandExecuted == false)
                return Enumerable.Empty<FacetViewFilterCandidate>();

            // we need to look up the strings in the image of object relational attribute
            // it would be better but not needed for now to pass the string value
            // but that would require a new command arg
            var page = args.Result.OrderByDescending(t => t.Item2)
                .Take(_numberOfSuggestions)
                .Select(t => t.Item1 as string)
                .SelectMany(Configuration.RelatedEntitiesContext.GetOriginKeys)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ExcludeNullValues();

            return GetFacetViewFilterCandidates(page, selection.Token, null);
        }

        [CanBeNull]
        public ViewFilter GetViewFilter(ContextToken token, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (_relationAttributeType == null)
                return null; // select related entities mode does not have related attribute type in setting

            // A comma-separated value such as "A,B" becomes two Contains conditions joined by Or,
            // and a single entry becomes one plain condition.
            var splitted = (value ?? string.Empty).Split(',');
            if (splitted.Length == 0)
                return null;

            if (splitted.One())
                return new ViewAttributeFilter(_relationAttributeType, splitted.FirstOrDefault(), ViewAttributeFilter.ViewAttributeFilterOperator.Contains);

            return new Or(splitted.Select(v => new ViewAttributeFilter(_relationAttributeType, v, ViewAttributeFilter.ViewAttributeFilterOperator.Contains)));
        }

        public bool IsApplicable(ContextToken token)
        {
            var mappings = token.FacetView.GetElementTypes();
            // The filter applies when at least one element type's primary mapped entity type
            // declares the relation attribute.
            return _relationAttributeType != null && mappings.Any(e => RuleSetHelper.GetPrimaryMappedEntityType(e, token.Context).AttributeTypes.ContainsKey(_relationAttributeType));
        }
    }
}
