/*
 * Builds a read-only HTML help panel that explains the search syntax, from localized strings and
 * the search configuration. GetValue does the work. It puts resource texts, resolved through
 * context.GetStrings(culture), into a fixed markup layout. It fills the field-filter list by
 * calling GetAttributeHint once per entry of the configured ordered index attributes. The entity
 * and type arguments are ignored, so every entity gets the same panel for a given culture and
 * configuration. Writing is refused: CanWrite reports false and SetValue throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Evvitor.Base.Framework.Services.ContextService;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Search;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    /// <summary>
    /// A value provider whose output depends only on the context and culture, never on the entity
    /// it is attached to.
    /// </summary>
    public class SearchHelp : IAttributeValueProvider
    {
        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Returns false for every input, in line with SetValue throwing NotSupportedException.
            return false;
        }
        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Read once so that its OrderedIndexAttributes can feed the field list further down.
            SearchConfig config = context.Configuration.Search;
            // Sections come in a fixed order: standard search, sorting, expert search, filter by
            // field, operators, then quotation and asterisk. Each text is a resource key resolved
            // for the requested culture, so a new section needs both markup here and a resource
            // entry. The field items are joined with an empty separator, so an empty
            // OrderedIndexAttributes gives an empty list element. AND and OR are literal text and
            // are not localized.
            var value = $@"<div class=""{"pz-search-help"}""> 
                           <div>
                                    <div>
                                        <span class=""{"pz-search-filter-header"}"">{context.GetStrings(culture).Localize("UI_Search_StandardSearch_Header")}</span>
                                        <p class=""{"pz-search-filter-example"}"">{context.GetStrings(culture).Localize("UI_Search_StandardSearch_Text")}</p>
                                    </div>
                                </div>
                                <div>
                                    <div>
                                        <span class=""{"pz-search-filter-caption"}"">{context.GetStrings(culture).Localize("UI_Search_StandardSearch_Sorting_Header")}</span>
                                        <span class=""{"pz-search-filter-example"}"">{context.GetStrings(culture).Localize("UI_Search_StandardSearch_Sorting_Text")}</span>
                                    </div>
                                    <p />
                                </div>
                                <div>
                                    <div>
                                        <span class=""{"pz-search-filter-header"}"">{context.GetStrings(culture).Localize("UI_Search_ExpertSearch_Header")}</span>
                                        <p class=""{"pz-search-filter-example"}"">{context.GetStrings(culture).Localize("UI_Search_ExpertSearch_Text")}</p>
                                    </div>
                                </div>
                                <div>
                                    <div>
                                        <span class=""{"pz-search-filter-caption"}"">{context.GetStrings(culture).Localize("UI_Search_FilterByField")}</span>
                                        <span class=""{"pz-search-filter-example"}"">{context.GetStrings(culture).Localize("UI_Search_FilterByField_Example")}</span>
                                    </div>
                                    <ul class=""{"pz-search-filter-detailed"}"">{string.Join("", config.OrderedIndexAttributes.Select(a => GetAttributeHint(context, a)))}</ul>
                                </div>
                                <div>
                                    <div>
                                        <span class=""{"pz-search-filter-caption"}"">{context.GetStrings(culture).Localize("UI_Search_Operators")}</span>
                                        <span class=""{"pz-search-filter-example"}"">{context.GetStrings(culture).Localize("UI_Search_Operators_Example")}</span>
                                    </div>
                                    <ul class=""{"pz-search-filter-compact"}"">
                                    <li>
                                        <div class=""{"pz-search-filter-text"}""><span>AND<span style=""font-weight: 700;""></span></span></div>
                                    </li>
                                    <li>
                                        <div class=""{"pz-search-filter-text"}""><span>OR<span style=""font-weight: 700;""></span></span></div>
                                    </li>
                                    </ul>
                                </div>
                                <div>
                                    <div>
                                        <span class=""{"pz-search-filter-caption"}"">{context.GetStrings(culture).Localize("UI_Search_Quotation")}</span>
                                        <span class=""{"pz-search-filter-example"}"">{context.GetStrings(culture).Localize("UI_Search_Quotation_Example")}</span>
                                        <p class=""{"pz-search-filter-example"}"">{context.GetStrings(culture).Localize("UI_Search_Quotation_Description")}</p>
                                    </div>
                                    <div>
                                        <span class=""{"pz-search-filter-caption"}"">{context.GetStrings(culture).Localize("UI_Search_Quotation_Asterisk")}</span>
                                        <span class=""{"pz-search-filter-example"}"">{context.GetStrings(culture).Localize("UI_Search_Quotation_Asterisk_Example")}</span>
                                        <p class=""{"pz-search-filter-example"}"">{context.GetStrings(culture).Localize("UI_Search_Quotation_Asterisk_Description")}</p>
                                    </div>
                                </div>
                        </div>";
            return value;
        }
        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // Never reports empty, so the panel always counts as having content.
            return false;
        }
        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            // The help text is generated on each call and not stored, so there is nothing to write
            // back.
            throw new NotSupportedException();
        }
        /// <summary>
        /// Renders one list item. It pairs the attribute's ShortKey, followed by a colon as it
        /// would be typed in a query, with the display name of the attribute type registered under
        /// its Key in context.Method.AttributeTypes. For example, a ShortKey of "t" shows as "t:"
        /// beside that type's name. The name is taken with CultureVariant.Standard and a null
        /// culture, not the culture passed to GetValue.
        /// </summary>
        private string GetAttributeHint(IContext context, IndexAttribute attribute)
        {
            return $@"
                <li>
                    <div class=""{"pz-search-filter-text"}"">{attribute.ShortKey}:</div>
                    <div class=""{"pz-search-filter-hint"}"">{context.Method.AttributeTypes[attribute.Key].GetLocalizedDisplayName(context.Storage, null, CultureVariant.Standard)}</div>
                </li>";
        }
    }
}
