/*
 * Reads the click-target facet view key for an entity that carries two kinds of selection-value
 * attributes. One attribute's filter is a FacetSelectionFilter and names a facet in the rules. The
 * other's filter is an OverviewPageFacetViewSelectionFilter and names a view of that facet's type.
 * The first pass over the attributes resolves the facet, the second resolves the view, and the
 * result is the value of the view's "ClickTargetFacetViewKey" setting. Any step that finds nothing
 * yields null, which IsEmpty treats as empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// AttributeProvider that retrieves the ClickTargetFacetViewSetting Value Defined in the SelectionFilter
    /// for an OverviewPageFacetViewSelectionFilter
    /// </summary>
    public class OverviewPageClickTargetFacetViewValueProvider : IAttributeValueProvider
    {
        /// <inheritdoc/>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        /// <inheritdoc/>
        public object? GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            Facet? facet = null;
            FacetView? overviewPageFacetView = null;

            // Each qualifying attribute reassigns facet, so with several facet attributes the last
            // one in attribute order decides.
            foreach(var attribute in entity.GetAttributes())
            {
                if(attribute.GetAttributeDataType() != AttributeDataType.SelectionValue)
                {
                    continue;
                }

                if(context.Method.GetSelectionFilter(entity, context.Method.GetAttributeType(attribute.Type)) is not FacetSelectionFilter) continue;

                if(attribute.Value == null)
                {
                    continue;
                }

                // The facet is found by comparing each rules key with the attribute value. Without
                // rules, facet becomes null.
                facet = context.Rules?.Facets.FirstOrDefault(f => f.Key.Equals(attribute.Value)).Value;
            }

            if(facet == null)
            {
                return null;
            }

            // The second pass runs only once a facet is known, because the view keys are looked up
            // in that facet's type.
            foreach(var attribute in entity.GetAttributes())
            {
                if(attribute.GetAttributeDataType() != AttributeDataType.SelectionValue)
                {
                    continue;
                }

                if(context.Method.GetSelectionFilter(entity, context.Method.GetAttributeType(attribute.Type)) is not OverviewPageFacetViewSelectionFilter) continue;

                if(attribute.Value == null)
                {
                    continue;
                }

                // As with the facet, the last qualifying view attribute decides which facet view
                // is used.
                overviewPageFacetView = facet.Type.FacetViews.FirstOrDefault(f => f.Key.Equals(attribute.Value)).Value;
            }

            if(overviewPageFacetView == null)
            {
                return null;
            }

            // The setting name must match exactly, and a view without this setting yields null.
            return overviewPageFacetView.Settings.FirstOrDefault(s => s.Name.Equals("ClickTargetFacetViewKey"))?.Value;
        }

        /// <inheritdoc/>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return this.GetValue(context, entity, culture, type) == null;
        }

        /// <inheritdoc/>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object? value)
        {
            throw new NotSupportedException();
        }
    }
}
