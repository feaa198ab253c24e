/*
 * Builds the toolbar buttons for exporting the selected diagram or item as a document. Filter
 * resolves the selection's proxy. Viewers get links to PDFs already exported for linked documents
 * in the current data culture (or the default data culture when none match), plus Generate buttons
 * for the remaining templates. Other roles, and viewers without a usable PDF, get one Generate
 * button per valid export template. A Generate button runs a URL that prepares StartExportAction
 * for its template; a PDF button navigates to the stored file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation
{
    public class DocumentExportSelectionItemFilter : ISelectionItemFilter
    {
        /// <summary>
        /// Produces one Generate button per valid template, sorted by DisplayName, leaving out
        /// templates matched by generatedSettingEntities. The query is deferred, so the filtering
        /// runs again on each enumeration.
        /// </summary>
        private static IEnumerable<Item> GetEditorItems(
            FacetViewSelection selection,
            ProxyBase proxy,
            IEnumerable<IEntity> generatedSettingEntities = null)
        {
            var exportTemplateProxies = selection.Token.Context.Configuration.GetDocumentExportTemplateSettingsProxies(proxy, ExternalServices.GetDataCulture());

            if (exportTemplateProxies.IsEmpty())
            {
                return Enumerable.Empty<Item>();
            }

            if (generatedSettingEntities != null)
            {
                // A template is dropped when CommonUtility.In finds its OriginKey among the
                // OriginKeys of generatedSettingEntities. This keeps the viewer list from offering
                // a Generate button for a template whose exported document is already listed.
                exportTemplateProxies = exportTemplateProxies
                    .Where(p => !CommonUtility.In(p.OriginKey, generatedSettingEntities.Select(e => e.OriginKey)));
            }

            return exportTemplateProxies
                .Where(p => p.IsValid)
                .Select(p =>
                {
                    var item = new Item
                    {
                        Key = $"DocumentExport_{p.OriginKey}",
                        TextKey = $"{Resources.UI_Toolbar_Generate} {p.Name}",
                        Type = MenuItemType.Button,
                        Location = MenuItemLocation.Inherit,
                        Command = NavigationCommand.ExecuteUrl
                    };

                    // The button executes this URL. The template's OriginKey is passed as
                    // relatedId, and the braced segments are left as placeholders.
                    item.Settings.Add(new KeyValueSetting
                    {
                        Name = "Url",
                        Value = "~/{storagecollection}/" +
                        "{tenant}/" +
                        "{data}/" +
                        "{lcid}/" +
                        "Menu/PrepareActionExecution.json" +
                        $"?relatedId={p.OriginKey}" +
                        "&groupKey=EvvitorDocumentExporterSettings" +
                        "&relationName=Templates" +
                        "&actionImplementation=StartExportAction" +
                        "&facetName=EvvitorDocumentExporter" +
                        "&facetViewKey=ExportEvvitorDocument"
                    });

                    return item;
                })
                .OrderBy(i => i.DisplayName);
        }

        /// <summary>
        /// Whenever no document, link or PDF qualifies, this falls back to the full Generate list
        /// without exclusions.
        /// </summary>
        private static IEnumerable<Item> GetViewerItems(
            FacetViewSelection selection,
            ProxyBase proxy)
        {
            IEnumerable<IItem> linkedItems = null;

            // A diagram contributes its linked OTX_EvvitorDocument items and an item its
            // CTX_IS_DOCUMENT connections; any other primary entity yields no buttons.
            if (proxy.PrimaryEntity is IDiagram diagram)
            {
                linkedItems = diagram
                    .GetLinkedItems()
                    .Where(i => i.Type == "OTX_EvvitorDocument");
            }
            else if (proxy.PrimaryEntity is IItem item)
            {
                linkedItems = item
                    .GetConnectedItems("OTX_EvvitorDocument",
                    "CTX_IS_DOCUMENT");
            }
            else
            {
                return Enumerable.Empty<Item>();
            }

            var currentCulture = ExternalServices.GetDataCulture();

            // Keeps a document when it has no export template setting, or when any of its
            // templates has no culture or has a culture whose ATX_LCID equals the current LCID
            // string. For example, a current culture of 1031 matches "1031".
            var targetedLinkedItems = linkedItems.Where(e =>
                e.GetConnectedItems("OTX_EvvitorDocumentExportTemplate",
                    "CTX_IS_SETTING_OF").IsEmpty() ||
                e.GetConnectedItems("OTX_EvvitorDocumentExportTemplate",
                    "CTX_IS_SETTING_OF").Any(s =>
                        s.GetConnectedItems("OTX_CONFIG_CULTURE",
                            "CTX_IS_SETTING_OF").IsEmpty() ||
                        s.GetConnectedItems("OTX_CONFIG_CULTURE",
                            "CTX_IS_SETTING_OF").Any(c =>
                                c.GetAttributeValue("ATX_LCID", CultureInfo.InvariantCulture).Equals(
                                    currentCulture.LCID.ToString()))));

            // When nothing matches the current culture, the same test is repeated against the
            // context's DefaultDataCulture LCID.
            targetedLinkedItems = targetedLinkedItems.IsNotEmpty()
                ? targetedLinkedItems
                : linkedItems.Where(e => e.GetConnectedItems("OTX_EvvitorDocumentExportTemplate",
                    "CTX_IS_SETTING_OF").IsEmpty() ||
                                    e.GetConnectedItems("OTX_EvvitorDocumentExportTemplate",
                                        "CTX_IS_SETTING_OF").Any(s =>
                                            s.GetConnectedItems("OTX_CONFIG_CULTURE",
                                                "CTX_IS_SETTING_OF").IsEmpty() ||
                                            s.GetConnectedItems("OTX_CONFIG_CULTURE",
                                                "CTX_IS_SETTING_OF").Any(c =>
                                                    c.GetAttributeValue("ATX_LCID", CultureInfo.InvariantCulture).Equals(
                                                        selection.Token.Context.DefaultDataCulture.LCID.ToString()))));

            // Each document's own ATX_LCID must still be empty or equal to the current LCID. A
            // document tagged with only the default culture's LCID is therefore dropped here, even
            // after the fallback.
            targetedLinkedItems = targetedLinkedItems.Where(e =>
            {
                var lcid = e.GetAttributeValue("ATX_LCID", CultureInfo.InvariantCulture)?.ToString();
                return string.IsNullOrEmpty(lcid) ||
                    lcid == currentCulture.LCID.ToString();
            });

            if (targetedLinkedItems.IsEmpty())
            {
                // NOTE: if no document export template settings are found for a evvitor document, these for the document exporter will suffice
                return GetEditorItems(selection, proxy);
            }

            // These are the templates of the remaining documents; they are excluded from the
            // Generate buttons added below.
            var generatedSettingEntities = targetedLinkedItems
                .SelectMany(e => e.GetConnectedItems("OTX_EvvitorDocumentExportTemplate", "CTX_IS_SETTING_OF"));

            var editorItems = GetEditorItems(selection, proxy, generatedSettingEntities);

            // Documents without an ATX_LINK value are skipped, and all links of the rest are
            // flattened into one sequence.
            var links = targetedLinkedItems
                .Select(i => i.GetAttributeValue<LinksValue>("ATX_LINK")).ExcludeNullValues()
                .SelectMany(linksValue => linksValue.Links);

            if (links.IsEmpty())
            {
                // NOTE: if there is essentially no exported document for the current culture, these for the document exporter will suffice
                return GetEditorItems(selection, proxy);
            }

            var pdfFiles = links.Where(l => l.MimeType == MimeTypeUtility.GetMIMEType(".pdf"));
            if (pdfFiles.IsEmpty())
            {
                // NOTE: if no pdf export is available, these for the document exporter will suffice
                return GetEditorItems(selection, proxy);
            }

            // Each PDF link becomes a navigation button keyed by its Locator and titled by its
            // Title. The sorted PDF buttons come first, and Union appends the Generate buttons
            // after them.
            return pdfFiles
                .Select(p =>
                {
                    var item = new Item
                    {
                        Key = $"DocumentExportLink_{p.Locator}",
                        TextKey = p.Title,
                        Type = MenuItemType.Button,
                        Location = MenuItemLocation.Inherit,
                        Command = NavigationCommand.NavigateToInternalUrl
                    };

                    item.Settings.Add(new KeyValueSetting
                    {
                        Name = "Url",
                        Value = "~/{storagecollection}/" +
                        "{tenant}/" +
                        "{data}/" +
                        "{lcid}/" +
                        $"BasePlugin/File/GetFile/{p.Locator}.{p.FileProtocolKey}.pdf"
                    });
                    return item;
                })
                .OrderBy(i => i.DisplayName)
                .Union(editorItems);
        }

        public IEnumerable<Item> Filter(
            Item item,
            FacetViewSelection selection)
        {
            // The VersionKey takes precedence over the ContextKey when it is set.
            var proxy = selection.Token.FacetView.DataSource.GetProxy(selection.Token, selection.VersionKey ?? selection.ContextKey);
            if (proxy == null)
            {
                return Enumerable.Empty<Item>();
            }

            // No export buttons are offered when the mapped diagram reaches DiagramHelper's
            // maximum threshold.
            var diagram = proxy.GetMappedDiagram();
            if (DiagramHelper.DiagramMaximumThresholdReached(diagram))
            {
                return Enumerable.Empty<Item>();
            }

            if (selection.Token.Role == Role.Viewer)
            {
                return GetViewerItems(selection, proxy);
            }

            return GetEditorItems(selection, proxy);
        }
    }
}
