/*
 * Grid data source for permission sets that hides rows flagged as hidden elements. It also tells
 * the base class to skip permission calculation on insert. The hidden-element rule is combined
 * with whatever filter the base class builds.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class PermissionSetDataSource : GridDataSource
    {
        public PermissionSetDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        protected override bool DoNotCalculatePermissionsDuringInsert => true;

        protected override ViewFilter GetAttributeFilters(ContextToken token, ViewFilter filter)
        {
            var baseFilter = base.GetAttributeFilters(token, filter);

            // A row passes if its is-hidden-element attribute is null, whitespace or false, so
            // rows that never set the attribute stay visible.
            var hiddenElementFilter = new Or(
                new ViewAttributeFilter("application/x-attribute.is-hidden-element", null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace),
                new ViewAttributeFilter("application/x-attribute.is-hidden-element", false, ViewAttributeFilter.ViewAttributeFilterOperator.Equals));

            // With no base filter, the hidden-element filter is returned alone, so And is never
            // built with a null operand.
            if (baseFilter != null)
            {
                return new And(
                    baseFilter,
                    hiddenElementFilter);
            }

            return hiddenElementFilter;
        }
    }
}
