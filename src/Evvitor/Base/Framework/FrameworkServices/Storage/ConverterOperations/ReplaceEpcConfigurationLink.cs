/*
 * Finds system configuration-template items and rewrites their ATX_STORAGE_TEMPLATE link list. The
 * first link on the "Data" file protocol that points to the EPC standard template is replaced with
 * a link to the BPMN standard template. The return value is true when any item was changed.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
	public class ReplaceEpcConfigurationLink : CustomStorageOperationBase
	{ 
		private readonly IContext _context;

		/// <summary>
		/// The operation setting is accepted but not stored. Only the context is kept, and it is
		/// used to resolve file protocols.
		/// </summary>
		public ReplaceEpcConfigurationLink(IContext context, OperationSetting operationSetting)
		{
			_context = context;
		}

		public override bool Run(IStorage storage, ConverterOptions options)
		{
			var configTemplateItems = storage.UseFindArgs()
											 .AppendEntityType<IItem>()
											 .WithTypeStrings("OTX_CONFIGURATION_TEMPLATE")
											 .WithItemKinds(ItemKind.SYS)
											 .Filter(new ViewAttributeFilter("ATX_STORAGE_TEMPLATE", string.Empty, ViewAttributeFilter.ViewAttributeFilterOperator.Contains))
											 .Execute();

			var updated = false;

			foreach (var item in configTemplateItems)
			{
				var storageTemplatesValue = item.GetAttributeValue<LinksValue>("ATX_STORAGE_TEMPLATE", CultureInfo.InvariantCulture);

				// Both the protocol key and the locator are compared case-insensitively. Only the
				// first matching link per item is replaced.
				var epcLink = storageTemplatesValue.Links.FirstOrDefault(x =>
					"Data".Equals(x.FileProtocolKey, StringComparison.OrdinalIgnoreCase) &&
					"evvitor web standard (epc).sytx".Equals(x.Locator, StringComparison.OrdinalIgnoreCase));


				// FirstOrDefault yields a default link when nothing matches, so items without the
				// EPC link are left untouched.
				if (!epcLink.IsDefault())
				{
					_context.FileProtocols.TryGetProtocol(epcLink.FileProtocolKey, out var fileProtocol);

					// The old link is removed first, then the new one is added on the same
					// protocol. The updated value is written back to the item so the change is
					// persisted.
					storageTemplatesValue.RemoveLink(epcLink.FileProtocolKey, epcLink.Locator, epcLink.Title);

					storageTemplatesValue.AddLink(fileProtocol, "evvitor web standard (bpmn).sytx", "evvitor web standard (bpmn).sytx", string.Empty);

					item.SetAttributeValue("ATX_STORAGE_TEMPLATE", CultureInfo.InvariantCulture, storageTemplatesValue);

					updated = true;
				}
			}

			return updated;
		}
	}
}
