/*
 * Narrows the feature flag grid by joining the base attribute filters with a feature period filter
 * and, for users without administrative access, a filter that hides administrative flags. The
 * FeaturePeriod setting chooses how wide the period filter is.
 */
using System;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public class FeatureFlagsDataSource : GridDataSource
  {
    private const string PERIOD_EXPERIMENTAL = "Experimental";
    private const string PERIOD_PREVIEW = "Preview";

    public FeatureFlagsDataSource(SettingsBase settings)
      : base(settings)
    {
    }

    protected override ViewFilter GetAttributeFilters(ContextToken token, ViewFilter filter)
    {
      var baseFilters = base.GetAttributeFilters(token, filter);

      ViewFilter featurePeriodFilter;
      const string VtxFeaturePeriodExperimental = "AVTX_FEATURE_PERIOD_EXPERIMENTAL";
      const string VtxFeaturePeriodPreview = "AVTX_FEATURE_PERIOD_PREVIEW";
      const string VtxFeaturePeriodReleased = "AVTX_FEATURE_PERIOD_RELEASED";
      var settingService = Services.ServiceLocator.Current.GetService<ISettingsService>();
      // If no settings service is available, periodSetting is null and neither comparison below
      // matches, so only released flags are shown.
      var periodSetting = settingService?.GetValue("FeaturePeriod");

      // Administrators get no extra filter (null). Other users only see flags whose
      // administrative-flag attribute is null or whitespace.
      ViewFilter adminFilter = UserUtility.HasAdministrativeAccess(token.User)
        ? null
        : new ViewAttributeFilter("application/x-attribute.is-administrative-feature-flag", null, ViewAttributeFilter.ViewAttributeFilterOperator.IsNullOrWhitespace);

      // The comparison ignores case, so "experimental" also matches. Each wider period includes
      // the narrower ones: Experimental admits experimental, preview and released flags, while
      // Preview admits preview and released flags.
      if (PERIOD_EXPERIMENTAL.Equals(periodSetting, StringComparison.OrdinalIgnoreCase))
      {
        featurePeriodFilter = new Or(
          new ViewAttributeFilter("ATX_FEATURE_PERIOD", VtxFeaturePeriodExperimental, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
          new ViewAttributeFilter("ATX_FEATURE_PERIOD", VtxFeaturePeriodPreview, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
          new ViewAttributeFilter("ATX_FEATURE_PERIOD", VtxFeaturePeriodReleased, ViewAttributeFilter.ViewAttributeFilterOperator.Equals));
      }
      else if (PERIOD_PREVIEW.Equals(periodSetting, StringComparison.OrdinalIgnoreCase))
      {
        featurePeriodFilter = new Or(
          new ViewAttributeFilter("ATX_FEATURE_PERIOD", VtxFeaturePeriodPreview, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
          new ViewAttributeFilter("ATX_FEATURE_PERIOD", VtxFeaturePeriodReleased, ViewAttributeFilter.ViewAttributeFilterOperator.Equals));
      }
      else
      {
        // Any other setting value, including a missing one, admits released flags only.
        featurePeriodFilter = new ViewAttributeFilter("ATX_FEATURE_PERIOD", VtxFeaturePeriodReleased, ViewAttributeFilter.ViewAttributeFilterOperator.Equals);
      }

      // The base filters, the period filter and the admin filter are combined with And. For
      // administrators, adminFilter is null.
      return And.Combine(baseFilters, featurePeriodFilter, adminFilter);
    }
  }
}
