/*
 * Builds the data series for a chart widget from attributes of the selected widget entity. A
 * data-type attribute chooses either built-in data or custom text. For built-in data, a second
 * attribute picks one of four measures: element counts per process sub-category, diagram counts
 * per state, maturity per sub-category, or sub-process diagrams bucketed by days until expiry. The
 * process measures read through tokens from CreateContextToken, which re-targets the caller's
 * token at a named facet and view. An unmatched choice leaves an empty series, which is still
 * wrapped and returned.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets;

public class ChartWidgetProvider : IWidgetProvider
{
    public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
    {
        var context = selection.Token.Context;

        // A missing proxy or entity is reported as an error rather than as an empty chart.
        if (proxy?.PrimaryEntity == null)
        {
            return OperationDataResult<object>.Create((DataSeries)null, OperationResultType.Error, Resources.OpResult_NoElementSelected);
        }

        // Stays empty when the data-type value is unknown, when the default measure is unknown,
        // when the state query fails or when no custom text is stored; a ChartWidgetData is still
        // returned in those cases.
        var dataSeries = new DataSeries();

        switch (StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_WIDGET_CHART_DATA_TYPE", CultureInfo.InvariantCulture))
        {
            case "AVTX_WIDGET_CHART_DATA_TYPE_DEFAULT":
                switch (StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_WIDGET_CHART_DEFAULT_DATA", CultureInfo.InvariantCulture))
                {
                    case "AVTX_WIDGET_CHART_DEFAULT_PROCESSES_COUNT":
                        {
                            var editToken = CreateContextToken(selection.Token, "Processes", "SubCategories");
                            // One item per sub-category proxy: its localized name, the number of
                            // proxies the TreeList view yields with that sub-category as parent,
                            // and its origin key.
                            dataSeries = new DataSeries("ATX_WIDGET_CHART_DEFAULT_DATA", editToken.FacetView.DataSource.GetProxies(editToken, null).Select(p =>
                            {
                                var containerToken = CreateContextToken(selection.Token, "Processes", "TreeList");
                                var displayValue = StorageUtility.GetAttributeValue<string>(p.PrimaryEntity, "AT_NAME", ExternalServices.GetDataCulture());
                                var containerNumber = Math.Max(containerToken.FacetView.DataSource.GetProxies(containerToken, p).Count(), 0);
                                return new DataSeries.Item(displayValue, containerNumber, p.PrimaryEntity.OriginKey);
                            }));
                            break;
                        }
                    case "AVTX_WIDGET_CHART_DEFAULT_PROCESSES_STATUS":
                        {
                            // Groups sub-process diagrams by their AT_STATE_1 value; each result
                            // pairs a state key with its count.
                            var queryStatus = new EntityGroupQuery(new Type[] { typeof(IDiagram) }, new string[] { "MTX_SUB_PROCESS" }, "AT_STATE_1", null, null, CultureInfo.InvariantCulture);
                            if (context.Storage.Execute(queryStatus))
                            {
                                // Each state key is mapped through the method's value types to a
                                // localized label; these items carry no origin key.
                                dataSeries = new DataSeries("ATX_WIDGET_CHART_DEFAULT_DATA", queryStatus.Result.Select(s => new DataSeries.Item(context.Method.ValueTypes[s.Item1.ToString()].GetLocalizedDisplayName(context.Storage, ExternalServices.GetDataCulture()), s.Item2)));
                            }

                            break;
                        }

                    case "AVTX_WIDGET_CHART_DEFAULT_PROCESSES_MATURITY":
                        {
                            var maturityToken = CreateContextToken(selection.Token, "Processes", "SubCategories");
                            dataSeries = new DataSeries("ATX_WIDGET_CHART_DEFAULT_DATA", maturityToken.FacetView.DataSource.GetProxies(maturityToken, null).Select(p =>
                            {
                                var displayValue = StorageUtility.GetAttributeValue<string>(p.PrimaryEntity, "AT_NAME", ExternalServices.GetDataCulture());
                                // The stored aggregated maturity is used directly as the value,
                                // not a count.
                                var containerNumber = StorageUtility.GetAttributeValue<int>(p.PrimaryEntity, "ATX_AGGREGATED_PROCESS_MATURITY", null);
                                return new DataSeries.Item(displayValue, containerNumber, p.PrimaryEntity.OriginKey);
                            }));
                            break;
                        }

                    case "AVTX_WIDGET_CHART_DEFAULT_PROCESSES_VALIDITY":
                        {
                            var groupingElementType = "SubProcessDiagram";
                            // Day ranges that are checked in order; the first match wins. Days 29
                            // and 30 meet with no gap, and int.MinValue puts anything already
                            // expired into "<1 M".
                            var ageCategories = new System.Collections.Generic.List<Tuple<int, int, string>>
                        {
                            Tuple.Create(int.MinValue, 29, "<1 M"),
                            Tuple.Create(30, 89, "1-3 M"),
                            Tuple.Create(90, 179, "3-6 M"),
                            Tuple.Create(180, int.MaxValue, ">6 M"),
                        };

                            var validityToken = CreateContextToken(selection.Token, "Processes", "Grid");
                            // Only Grid proxies whose element type name matches exactly, case
                            // included, are bucketed.
                            dataSeries = new DataSeries("ATX_WIDGET_CHART_DEFAULT_DATA", validityToken.FacetView.DataSource.GetProxies(validityToken, null).Where(p =>
                                StringComparer.Ordinal.Equals(p.ElementType?.Name, groupingElementType)).Select(p =>
                            {
                                var validUntil = StorageUtility.GetAttributeValue<DateTime>(p.PrimaryEntity, "AT_VALID_UNTIL", null);
                                var currentTime = CommonUtility.TimeZoneNow(StorageUtility.GetStorageTimeZone(p.PrimaryEntity.Storage));
                                // TimeSpan.Days truncates toward zero: 45.7 days left gives 45, so
                                // "1-3 M"; 10.3 days past gives -10, so "<1 M".
                                var page = validUntil - currentTime;
                                // The ranges cover every int without gaps, so each day count finds
                                // exactly one label.
                                var ageCategory = ageCategories.FirstOrDefault(i => page.Days >= i.Item1 && page.Days <= i.Item2);

                                return ageCategory?.Item3;
                            }).ExcludeNullValues().GroupBy(n => n).Select(g => new DataSeries.Item(g.Key, g.Count(), null)));
                            break;
                        }

                    default:
                        break;
                }

                break;
            case "AVTX_WIDGET_CHART_DATA_TYPE_CUSTOM":
                {
                    var chartData = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_WIDGET_CHART_CUSTOM_DATA", CultureInfo.InvariantCulture);
                    if (chartData != null)
                    {
                        // Text holds one name:value pair per line. Splitting on each newline
                        // character means CR-LF text with lines A:3 and B:4 comes back as A:3, an
                        // empty entry and B:4; the colon check drops the empty entry.
                        dataSeries = new DataSeries("ATX_WIDGET_CHART_DEFAULT_DATA", chartData.Split(Environment.NewLine.ToCharArray()).Select(i =>
                        {
                            var parts = i.Split(':');
                            // Lines without exactly one colon, such as blanks or A:1:2, are
                            // skipped, not treated as errors.
                            if (parts.Length != 2)
                            {
                                return null;
                            }

                            var name = parts[0].Trim();
                            var count = 0d;
                            // Parses with the current culture and allows surrounding spaces; on
                            // failure count becomes 0, so A:abc still yields an item with value 0.
                            double.TryParse(parts[1], out count);

                            return new DataSeries.Item(name, count);
                        }).ExcludeNullValues());
                    }

                    break;
                }
        }

        return new ChartWidgetData(proxy, selection, dataSeries);
    }

    private static ContextToken CreateContextToken(ContextToken token, string facetName, string facetViewKey)
    {
        // Without loaded rules there is nothing to look up and null is returned. Otherwise the new
        // token keeps the context, role, user and cancellation token of the given one but points
        // at the named facet and view; a null facet gives a null view.
        if (token.Context.Rules == null)
        {
            return null;
        }

        var facet = token.Context.Rules.Facets[facetName];
        var facetView = facet?.Type.FacetViews[facetViewKey];
        return new ContextToken(token.Context, token.Role, token.User, facet, facetView, token.CancellationToken);
    }
}
