/*
 * Builds the link list for a list widget, choosing the source from the widget's list-type
 * attribute: a configured facet view's proxies, a stored link list, or free text split into lines.
 * The list-limit attribute caps how many entries are taken, where 0 means no cap. Only the facet
 * view source with a limit pages through data and can set HasMoreItems. An unset type returns an
 * empty list before rules are checked; missing rules give an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.BehaviourProviders.Widgets.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.BehaviourProviders.Widgets
{
    public class ListWidgetProvider : IWidgetProvider
    {
        public OperationDataResult<object> GetData(ProxyBase proxy, FacetViewSelection selection)
        {
            IContext context = selection.Token.Context;
            IEntity widgetEntity = proxy?.PrimaryEntity;
            // A null proxy and a proxy without a primary entity both end here with an error.
            if (widgetEntity == null)
                return new OperationDataResult<ListWidgetData>(null, OperationResultType.Error, Resources.OpResult_NoElementSelected);

            var list = new LinksValue();
            string widgetType = widgetEntity.GetAttributeValue<string>("ATX_WIDGET_LIST_TYPE", CultureInfo.InvariantCulture);
            // No list type is not an error: the widget gets an empty list.
            if (widgetType == null)
                return new OperationDataResult<object>(new ListWidgetData(proxy, selection, list));

            if (context.Rules == null)
                return new OperationDataResult<LinksValue>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);

            // A limit of 0 means no limit; the facet view branch then loads every proxy in one
            // pass.
            int maxItems = widgetEntity.GetAttributeValue<int>("ATX_WIDGET_LIST_LIMIT", CultureInfo.InvariantCulture);
            // Present only when the widget entity is an EntityProxy; it gates the HasMoreItems
            // flag.
            IEntity originEntity = (widgetEntity as EntityProxy)?.OriginEntity;

            bool hasMoreItems = false;
            switch (widgetType)
            {
                case "AVTX_WIDGET_LIST_TYPE_FACETVIEW":
                {
                    string facetType = widgetEntity.GetAttributeValue<string>("ATX_WIDGET_LIST_FACET_LIST", CultureInfo.InvariantCulture);
                    string facetView = widgetEntity.GetAttributeValue<string>("ATX_WIDGET_LIST_FACETVIEW_LIST", CultureInfo.InvariantCulture);
                    // A blank or unknown facet or view name yields an empty list, not an error.
                    if (string.IsNullOrWhiteSpace(facetType) || string.IsNullOrWhiteSpace(facetView))
                        return new OperationDataResult<ListWidgetData>(new ListWidgetData(proxy, selection, list));

                    if ( ! context.Rules.Facets.TryGetValue(facetType, out Facet facet) )
                        return new OperationDataResult<ListWidgetData>(new ListWidgetData(proxy, selection, list));

                    if ( ! facet.Type.FacetViews.TryGetValue(facetView, out FacetView facetViewObj ) )
                        return new OperationDataResult<ListWidgetData>(new ListWidgetData(proxy, selection, list));

                    // The filters are copied into a new list before the token is built, so the
                    // selection's own filter list is not handed to it.
                    var filters = new List<string>(selection.Token.Filters);
                    var contextToken = new ContextToken(context, selection.Token.Role, selection.Token.User, facet, facetViewObj, filters,
                        selection.Token.CancellationToken);

                    // When the view has a ClickTargetFacetViewKey setting, goto links use that key
                    // instead of the view's own key.
                    string key = facetViewObj.Settings.FirstOrDefault(s => s.Name.Equals("ClickTargetFacetViewKey"))?.Value;
                    if (maxItems == 0)
                    {
                        foreach (var p in facetViewObj.DataSource.GetProxies(contextToken, null))
                        {
                            string info = p.GetInformation(false);
                            var name = info != null ? p.GetName(info, true) : p.Name;

                            // Permalink items link to the permalink's own URL, titled in the data
                            // culture. Other items link to the facet's index page, e.g. facet type
                            // "Task", view key "List" and origin key "42" give
                            // ".../Facet/Index/Task.html#/goto/List/42".
                            if (p.PrimaryEntity.Type == PermaLink.ItemType)
                            {
                                var permaLink = p.GetMappedItem()?.GetPermaLink();
                                list.AddLink(permaLink?.GetTitle(selection.Token.Context, ExternalServices.GetDataCulture()),
                                    permaLink?.GetPermaLinkUrlString());

                            }
                            else
                                list.AddLink(name, "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Facet/Index/" + facet.Type.Name + ".html#/goto/" + (key ?? facetViewObj.Key) + "/" + p.OriginKey);
                        }
                    }
                    else
                    {
                        // The page size equals the limit, so a full first page usually ends the
                        // loop. HasProbablyMorePages starts true so the first page is always
                        // fetched.
                        var paging = new Paging {PageSize = maxItems, Page = 1, HasProbablyMorePages = true};
                        // The loop ends once the list holds maxItems links or the paging object
                        // reports no more pages.
                        while (list.Links.Count() < maxItems && paging.HasProbablyMorePages)
                        {
                            var proxies = facetViewObj.DataSource.GetProxies(contextToken, null, paging);
                            foreach (var p in proxies)
                            {
                                string info = p.GetInformation(false);
                                var name = info != null ? p.GetName(info, true) : p.Name;
                                // Checked before each add so a page never pushes the list past the
                                // limit, e.g. limit 5 with 3 links already stops after two more.
                                if (list.Links.Count() >= maxItems)
                                    break;
                                if (p.PrimaryEntity.Type == PermaLink.ItemType)
                                {
                                    var permaLink = p.GetMappedItem()?.GetPermaLink();
                                    list.AddLink(permaLink?.GetTitle(selection.Token.Context, ExternalServices.GetDataCulture()),
                                        permaLink?.GetPermaLinkUrlString());

                                }
                                else
                                    list.AddLink(name, "~/{storagecollection}/{tenant}/{data}/{lcid}/BasePlugin/Facet/Index/" + facet.Type.Name +
                                                       ".html#/goto/" + (key ?? facetViewObj.Key) + "/" + p.OriginKey);
                            }

                            paging.Page++;
                        }

                        // More items are flagged only with an origin entity, an exactly full list
                        // and pages possibly left, e.g. limit 10, 10 links, more pages gives true.
                        if (originEntity != null && paging.HasProbablyMorePages && (list.Links.Count() == maxItems))
                            hasMoreItems = true;
                    }

                    break;
                }

                case "AVTX_WIDGET_LIST_TYPE_LINK":
                {
                    // Stored links are copied with title, locator and MIME type, up to the limit.
                    LinksValue links = widgetEntity.GetAttributeValue<LinksValue>("ATX_WIDGET_LIST_LINK_LIST", CultureInfo.InvariantCulture);
                    if (links == null)
                        return new OperationDataResult<ListWidgetData>(new ListWidgetData(proxy, selection, list));

                    // As in the facet view branch, a limit of 0 takes every link.
                    foreach (var link in links.Links.Take(maxItems == 0 ? int.MaxValue : maxItems))
                        list.AddLink(link.Title, link.Locator, link.MimeType);

                    break;
                }

                case "AVTX_WIDGET_LIST_TYPE_CUSTOM":
                {
                    // Every line of the custom text becomes a link that carries only its text.
                    string itemList = widgetEntity.GetAttributeValue<string>("ATX_WIDGET_LIST_CUSTOM_LIST", CultureInfo.InvariantCulture);
                    if (itemList == null)
                        return new OperationDataResult<ListWidgetData>(new ListWidgetData(proxy, selection, list));

                    // Each CRLF, LF or CR ends one line, so Windows line endings give no extra
                    // empty entries; empty lines still count toward the limit.
                    foreach (var item in itemList.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None).Take(maxItems == 0 ? int.MaxValue : maxItems))
                        list.AddLink(item);

                    break;
                }
            }

            // Unrecognised list types also reach this point and return an empty list with
            // HasMoreItems false.
            ListWidgetData widgetListData = new ListWidgetData(proxy, selection, list);
            widgetListData.HasMoreItems = hasMoreItems;

            return new OperationDataResult<object>(widgetListData);
        }
    }
}
