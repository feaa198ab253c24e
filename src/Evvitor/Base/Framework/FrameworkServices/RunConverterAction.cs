/*
 * Runs a converter, described by an XML file, over the selected top-level items. The dialog result
 * supplies a target item whose connected converter configuration item holds a link to that file.
 * The file is opened through the context's file system behaviour, deserialized into a Converter
 * and run over the primary entities of all selected proxies. On success the converted items are
 * selected again in the view, and missing inputs produce warnings.
 */
using System;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage.StorageCreation;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices
{
    internal class RunConverterAction : IViewContentAction
    {
        #region Fields
        /// <summary>
        /// Connection type, connected item type and link attribute used to find the converter
        /// configuration from the target item.
        /// </summary>
        private static string CONNECTION_TYPE = "CTX_IS_SETTING_OF";
        private static string CONVERTER_CONFIG_TYPE = "OTX_CONVERTER_CONFIG";
        private static string CONVERTER_LINKS_ATTRIBUTE = "ATX_CONVERTER_CONFIG_FILE_PATH";
        #endregion

        #region Methods
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            // Viewer has no rights
            if (selection == null || selection.Token.Role == Role.Viewer)
                return false;

            var proxy = selection.GetAllSelectedProxys().FirstOrDefault();

            // Only the first selected proxy is checked, and it must have no parent proxy in the
            // data source.
            return proxy != null
                && selection.FacetView.DataSource.GetParentProxy(selection.Token, proxy) == null;
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            OperationDataResult<ViewContentActionResult> result = new OperationDataResult<ViewContentActionResult>();

            var proxys = selection.GetAllSelectedProxys().ToList();
            var target = dialogResult.FirstOrDefault()?.GetAllSelectedProxys().FirstOrDefault();
            // Item2 of each connected tuple is matched against the connection type and Item3
            // against the item type; the first match's Item3 becomes the configuration item.
            var configurationItem = target?.GetConnectedItems().FirstOrDefault(
                x => x.Item2.Type == CONNECTION_TYPE && x.Item3.Type == CONVERTER_CONFIG_TYPE)?.Item3;

            if (proxys.Count == 0 || target == null || !target.IsValid || configurationItem == null)
            {
                result.SetType(OperationResultType.Warning);
                result.Message = Resources.OpResult_MissingOrInvalidSelectionOrContainer;
                return result;
            }

            LinksValue linksValue = configurationItem.GetAttributeValue<LinksValue>(
                CONVERTER_LINKS_ATTRIBUTE);

            if(linksValue == null || linksValue.Links.IsEmpty())
            {
                result.SetType(OperationResultType.Warning);
                result.Message = Resources.OpResult_MissingConverterFile;
                return result;
            }
            // Only the first link is read; any further links are ignored.
            Link link = linksValue.Links.FirstOrDefault();

            IFileSystemBehaviour fsBehaviour = selection.Token.Context.Behaviours.FileSystemBehaviour;
            // Exceptions from opening or deserializing propagate to the caller, and the using
            // block disposes the stream either way.
            using (Stream configurationFile = fsBehaviour.Open(link.ToString()))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Converter));
                Converter converter = (Converter)serializer.Deserialize(configurationFile);

                // The entities query is deferred, so it is projected again when the proxies are
                // rebuilt after Run.
                var entities = proxys.Select(x => x.PrimaryEntity);
                if (converter.Run(entities))
                {
                    var proxies = entities.Select(x => selection.FacetView.DataSource.GetProxy(selection.Token, x.OriginKey));
                    // Each entity's proxy is looked up again by OriginKey, and the new selection
                    // uses the OriginKey of the last entry in its root path.
                    var selections = proxies.Select(x => new FacetViewSelection(selection.Token,
                        selection.FacetView.DataSource.GetRootPath(selection.Token, x).Last().OriginKey));

                    result.SetData(new ViewContentActionResult(selections)).SetType(OperationResultType.Success);
                    return result;
                }
            }

            // Reached when Run returns false; the result created at the start is returned without
            // data and without a type being set here.
            return result;
        }
        #endregion
    }
}
