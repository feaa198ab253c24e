/*
 * Review version of the process variant grid. It reports editor mode and narrows the attribute
 * filters to entities whose ATX_REVIEWER attribute contains the current user's origin key, joined
 * with the base filters by And.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class ReviewProcessVariantGridDataSource : ProcessVariantGridDataSource
  {
    public ReviewProcessVariantGridDataSource(SettingsBase settings) : base(settings)
    {
    }

    public override bool MapToEditorMode => true;

    protected override ViewFilter GetAttributeFilters(ContextToken token, ViewFilter filter)
    {
      ViewFilter attributeFilters = base.GetAttributeFilters(token, filter);
      // Matches by containment on the user's origin key, and the base filters stay in force.
      var viewAttributeFilter = new ViewAttributeFilter("ATX_REVIEWER", token.User.OriginKey, ViewAttributeFilter.ViewAttributeFilterOperator.Contains);
      return new And(attributeFilters, viewAttributeFilter);
    }
  }
}
