/*
 * Collects the links and thumbnail icons for a link widget from attributes of the selected widget
 * entity. A link-type attribute chooses either a link built to a configured facet and facet view,
 * with its thumbnail taken from the rules, or link lists stored on the entity. When either list is
 * still empty afterwards, generic link and icon attributes fill it in. Both lists go to
 * LinkWidgetData with the proxy and selection.
 */
using System.Globalization;
using Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets;

public class LinkWidgetProvider : IWidgetProvider
{
    public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
    {
        var context = selection.Token.Context;

        if (proxy?.PrimaryEntity == null)
        {
            return OperationDataResult<object>.Create((LinksValue)null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
        }

        var links = new LinksValue();
        var thumbnails = new LinksValue();
        // No default case: any other type leaves both lists empty, so only the fallback attributes
        // below can fill them.
        switch (StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_WIDGET_LINK_TYPE", CultureInfo.InvariantCulture))
        {
            case "AVTX_WIDGET_LINK_TYPE_FACETVIEW":
                var facetName = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_WIDGET_LINK_FACET_LIST", CultureInfo.InvariantCulture);
                var facetViewName = StorageUtility.GetAttributeValue<string>(proxy.PrimaryEntity, "ATX_WIDGET_LINK_FACETVIEW_LIST", CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(facetName))
                {
                    // Braced placeholders stay unresolved here. The fragment is the lowercased
                    // view name, so facet Processes with view Grid gives
                    // .../Index/Processes.html#/grid; with no view name the fragment is empty and
                    // the label falls back to the facet name.
                    var url = "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Facet/Index/" + facetName + ".html#/" + facetViewName?.ToLower();
                    links.AddLink(facetViewName ?? facetName, url, null);
                }

                // Thumbnails need loaded rules and a facet found by name; a matching view's
                // thumbnail wins over the facet's, and without a matching view the facet thumbnail
                // is labelled with the facet name.
                if (!string.IsNullOrWhiteSpace(facetName) && context.Rules != null && context.Rules.Facets.TryGetValue(facetName, out var facet))
                {
                    if (!string.IsNullOrWhiteSpace(facetViewName) && facet.Type.FacetViews.TryGetValue(facetViewName, out var facetViewType))
                    {
                        var thumbnail = facetViewType.Thumbnail ?? facet.Type.Thumbnail;
                        thumbnails.AddLink(facetViewName, "data:image/png;base64," + thumbnail, null);
                    }
                    else
                    {
                        var thumbnail = facet.Type.Thumbnail;
                        thumbnails.AddLink(facetName, "data:image/png;base64," + thumbnail, null);
                    }
                }

                break;
            case "AVTX_WIDGET_LINK_TYPE_CUSTOM":
                // Missing stored values become empty lists so the emptiness checks below can still
                // run.
                links = StorageUtility.GetAttributeValue<LinksValue>(proxy.PrimaryEntity, "ATX_WIDGET_CUSTOM_LINK", CultureInfo.InvariantCulture) ?? new LinksValue();
                thumbnails = StorageUtility.GetAttributeValue<LinksValue>(proxy.PrimaryEntity, "ATX_WIDGET_CUSTOM_LINK_ICON", CultureInfo.InvariantCulture) ?? new LinksValue();
                break;
        }

        if (links.Links.IsEmpty())
        {
            // If this attribute is missing too, the current empty list is kept.
            links = StorageUtility.GetAttributeValue<LinksValue>(proxy.PrimaryEntity, "ATX_WIDGET_LINK_DATA", CultureInfo.InvariantCulture) ?? links;
        }

        if (thumbnails.Links.IsEmpty())
        {
            thumbnails = StorageUtility.GetAttributeValue<LinksValue>(proxy.PrimaryEntity, "ATX_WIDGET_LINK_ICON_DATA", CultureInfo.InvariantCulture) ?? thumbnails;
        }

        return new LinkWidgetData(proxy, selection, links, thumbnails);
    }
}
