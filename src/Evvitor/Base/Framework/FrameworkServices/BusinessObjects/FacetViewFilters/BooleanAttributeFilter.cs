/*
 * Implements a checkbox-list facet filter over one boolean attribute of the method. The
 * constructor resolves the attribute named by the setting's "Attribute" item and reads two display
 * text keys. GetSuggestions always offers exactly two candidates, keyed by bool.FalseString and
 * bool.TrueString, and GetCandidates narrows them by title text. GetViewFilter turns a
 * comma-separated selection of those keys into a storage filter, and IsApplicable checks whether
 * any of the facet view's element types carries the attribute.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using JetBrains.Annotations;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.FacetViewFilters
{
    public class BooleanAttributeFilter : IFacetViewFilter
    {
        private readonly string _falseTextKey;
        private readonly IAttributeType _relatedAttribute;
        private readonly string _trueTextKey;

        public BooleanAttributeFilter(IContext context, FacetViewFilterSetting setting)
        {
            // Any of the three failures aborts construction with the same KeyNotFoundException, so
            // a filter never exists without a resolved attribute.
            if (!setting.TryGetValue("Attribute", out var attributeDefinition) // Check for 'Attribute' setting item.
                || string.IsNullOrWhiteSpace(attributeDefinition.Value) // Check for not empty key setting.
                || !context.Method.AttributeTypes.TryGetValue(attributeDefinition.Value, out var attribute)) // Check for key in method attributes.
                throw new KeyNotFoundException("The configured attribute for this boolean attribute filter was not found.");

            _relatedAttribute = attribute;
            // When no key is configured, "Yes" and "No" are used as the localization keys.
            _trueTextKey = setting.TryGetValue("TrueTextKey", out attributeDefinition) ? attributeDefinition.Value : "Yes";
            _falseTextKey = setting.TryGetValue("FalseTextKey", out attributeDefinition) ? attributeDefinition.Value : "No";
        }

        public FacetViewFilterType FilterType => FacetViewFilterType.CheckBoxList;

        public IEnumerable<FacetViewFilterCandidate> GetCandidates(FacetViewSelection selection, [CanBeNull] string filterText)
        {
            // A null or whitespace filterText keeps both candidates. Otherwise "ye" keeps only a
            // title such as "Yes", matched case-insensitively.
            return GetSuggestions(selection).Where(x => string.IsNullOrWhiteSpace(filterText) || x.Title.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public IEnumerable<FacetViewFilterCandidate> GetSuggestions(FacetViewSelection selection)
        {
            // False is yielded before True, which fixes the order of the two options.
            yield return new FacetViewFilterCandidate(bool.FalseString, _falseTextKey.AsLocalizable().GetLocalizedDisplayName(selection.Token.Context.Storage));
            yield return new FacetViewFilterCandidate(bool.TrueString, _trueTextKey.AsLocalizable().GetLocalizedDisplayName(selection.Token.Context.Storage));
        }

        public ViewFilter GetViewFilter(ContextToken token, string value)
        {
            // A null value becomes one empty item that matches neither key, so null is returned.
            // The set collapses duplicates, so "True,True" counts as a single True. Matching is
            // case-sensitive, so "true" is not recognised.
            var filterItems = (value ?? string.Empty).Split(',').ToHashSet();

            // just True or false
            if (filterItems.Count == 1 && filterItems.Contains(bool.TrueString))
                return new ViewAttributeFilter(_relatedAttribute.Key, true, ViewAttributeFilter.ViewAttributeFilterOperator.Equals);

            if (filterItems.Count == 1 && filterItems.Contains(bool.FalseString))
            {
                // to get a correct filter result we need to include null and false
                return new Or(new ViewAttributeFilter(_relatedAttribute.Key, false, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                              new ViewAttributeFilter(_relatedAttribute.Key, false, ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace));
            }

            // Selecting both keys, or passing any other text, yields null.
            return null;
        }

        public bool IsApplicable(ContextToken token)
        {
            var mappings = token.FacetView.GetElementTypes();
            // The attribute is looked up by key in each element type's primary mapped entity type.
            return mappings.Any(e => RuleSetHelper.GetPrimaryMappedEntityType(e, token.Context).AttributeTypes.ContainsKey(_relatedAttribute.Key));
        }
    }
}
