/*
 * Produces a read-only display string by compiling the search expression stored in an entity's
 * "ATX_SEARCH_EXPRESSION" attribute with keyword-based compilation, then rendering it for the
 * requested culture. GetValue and IsEmpty read the same attribute. Both treat null arguments or a
 * blank expression as having no value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// Provider that compiles a search string based on a stored search expression
    /// </summary>
    public class CompiledSearchExpression : IAttributeValueProvider
    {
        /// <inheritdoc/>
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        /// <inheritdoc/>
        public object? GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if(context == null || entity == null || culture == null)
            {
                return null;
            }

            var savedExpression = entity.GetAttributeValue<string?>("ATX_SEARCH_EXPRESSION", null);

            if(string.IsNullOrWhiteSpace(savedExpression))
            {
                return null;
            }

            // For any culture other than the invariant one, an entity flagged as an external
            // viewer search yields null, so only invariant-culture requests compile such an
            // expression. IsEmpty skips this check, so it can report a value that GetValue then
            // withholds.
            if(culture != CultureInfo.InvariantCulture && entity.GetAttributeValue<bool>("application/x-attribute.is-external-viewer-search"))
            {
                return null;
            }

            var compiledExpression = Evvitor.Base.Framework.Utilities.Search.SearchExpression.CompileByUsingKeywords(context, savedExpression);

            // The compiled expression is turned back into text with the caller's context and
            // culture, so the same stored expression can render differently per culture.
            return compiledExpression.ToString(context, culture);
        }

        /// <inheritdoc/>
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if(context == null || entity == null || culture == null)
            {
                return true;
            }

            var savedExpression = entity.GetAttributeValue<string?>("ATX_SEARCH_EXPRESSION", null);

            return string.IsNullOrWhiteSpace(savedExpression);
        }

        /// <inheritdoc/>
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object? value)
        {
            throw new NotSupportedException();
        }
    }
}
