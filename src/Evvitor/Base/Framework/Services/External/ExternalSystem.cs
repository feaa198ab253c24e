/*
 * Default handler for linking, unlinking and updating an external system, driven by converter
 * configuration files listed on the external system item. Link and Unlink raise a storage event
 * and then run the converters from the matching attribute. Update sends an HTTP event describing
 * the system and then runs update converters on each storage connected to it. Every path ends in
 * RunExternalSystemConverter, which loads each listed XML file, fills its placeholders,
 * deserializes it into a Converter and runs it on the target storage inside one transaction.
 * Subclasses can override the two type names and the three virtual operations, and can reuse the
 * protected converter runner.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Storage.StorageCreation;

namespace Evvitor.Base.Framework.Services.External
{
	public class ExternalSystem : IExternalSystem
	{
		private const string ATTR_TYPE = "ATX_EXTERNAL_SYSTEMS";
		/// <summary>
		/// Attributes on the external system item that hold the converter file links for link,
		/// unlink and update.
		/// </summary>
		private const string CONVERTER_LINK_ATTRIBUTE_TYPE = "ATX_CONVERTER_CONFIG_FILE_PATH";
		private const string CONVERTER_UNLINK_ATTRIBUTE_TYPE = "ATX_CONVERTER_CONFIG_FILE_PATH_UNLINK";
		private const string CONVERTER_UPDATE_ATTRIBUTE_TYPE = "ATX_CONVERTER_CONFIG_FILE_PATH_UPDATE";
		private const string LINK_EVENT_TYPE = "systemLinked";
		private const string TYPE = "OTX_EXTERNAL_SYSTEM";
		private const string UNLINK_EVENT_TYPE = "systemUnlinked";
		private const string UPDATED_EVENT_TYPE = "systemUpdated";

		public virtual string ConfigurationAttributeType
		{
			get { return ATTR_TYPE; }
		}

		public virtual string ConfigurationItemType
		{
			get { return TYPE; }
		}

		public virtual bool Link(IStorageContext storageContext, IItem externalSystem)
		{
			return RunExternalSystemConverter(storageContext, externalSystem, CONVERTER_LINK_ATTRIBUTE_TYPE, LINK_EVENT_TYPE);
		}

		public virtual bool Unlink(IStorageContext storageContext, IItem externalSystem)
		{
			return RunExternalSystemConverter(storageContext, externalSystem, CONVERTER_UNLINK_ATTRIBUTE_TYPE, UNLINK_EVENT_TYPE);
		}

		public virtual bool Update(IItem externalSystem)
		{
			var systemContext = ServiceLocator.Current.GetService<IContextService>()?.SysAdminContext;
			// Stops with false unless a system-admin context exists with an ExternalSystems facet
			// that has a Detail view. That view's data source loads the system as a proxy.
			if (systemContext == null || !systemContext.Rules.Facets.TryGetValue("ExternalSystems", out var facet) || !facet.Type.FacetViews.TryGetValue("Detail", out var facetView))
			{
				return false;
			}
			var contextToken = new ContextToken(systemContext, Role.Editor, systemContext.Storage.GetSystemUser(), facet, facetView, CancellationToken.None);
			// The proxy is looked up by the item's origin key; if none is found, no request is
			// sent and no converter runs.
			var externalSystemProxy = facetView.DataSource.GetProxy(contextToken, externalSystem.OriginKey);
			if (externalSystemProxy == null)
			{
				return false;
			}

			// Serializes the proxy with a token that adds the ExternalSystemEvents filter, and the
			// JSON becomes the event payload.
			contextToken = ContextToken.CreateContextTokenWithExtendedFilters(contextToken, new[] { "ExternalSystemEvents" });
			var tokenizedJson = ProxyBaseSerializationUtility.JsonFromProxy(contextToken, externalSystemProxy);
			// URL, method, headers and basic-auth credentials come from the named attributes. A
			// failed request returns false before any converter runs.
			if (!WebRequestUtility.CreateEventHttpRequest(externalSystemProxy, UPDATED_EVENT_TYPE, externalSystem, tokenizedJson, "ATX_REQUEST_URL", "ATX_REQUEST_HTTP_METHOD",
				"ATX_REQUEST_HTTP_HEADERS", "ATX_REQUEST_BASIC_AUTH_USERNAME", "ATX_REQUEST_BASIC_AUTH_PASSWORD"))
			{
				return false;
			}
			bool result = true;
			// The &= operator evaluates every call, so converters run on all connected storages
			// even after one fails. The result is false if any of them failed.
			foreach (var connectedStorageContext in ExternalSystemUtility.GetAllConnectedStorageContexts(this, externalSystem))
			{
				result &= RunExternalSystemConverter(connectedStorageContext.Storage, connectedStorageContext.StorageMetaData, externalSystem, CONVERTER_UPDATE_ATTRIBUTE_TYPE, null);
			}
			return result;
		}

		/// <summary>
		/// Overload that takes a storage context; a null context returns false.
		/// </summary>
		protected bool RunExternalSystemConverter(IStorageContext storageContext, IItem externalSystem, string converterLinkAttributeType, string eventType)
		{
			if (storageContext == null)
			{
				return false;
			}

			return RunExternalSystemConverter(storageContext.Storage, storageContext.StorageMetaData, externalSystem, converterLinkAttributeType, eventType);
		}

		protected bool RunExternalSystemConverter(ApplicationLayerStorage storage, StorageMetaData storageMetaData, IItem externalSystem, string converterLinkAttributeType, string eventType)
		{
			if (storageMetaData == null || storage == null || externalSystem == null)
			{
				return false;
			}
			// An event is raised only when eventType is non-blank, so update runs and dynamic
			// converter runs pass null and skip it. If the event is refused, the method stops
			// before the transaction opens.
			if (!string.IsNullOrWhiteSpace(eventType) && !storageMetaData.RaiseExternalSystemEvent(externalSystem, eventType))
			{
				return false;
			}
			using (var transactionScope = new TransactionScope(storage))
			{
				var linksValue = externalSystem.GetAttributeValue<LinksValue>(converterLinkAttributeType, CultureInfo.InvariantCulture);
				var links = (linksValue?.Links).CheckNull();

				// With no links the method returns true and never commits the scope.
				if (links.IsEmpty())
				{
					return true;
				}
				foreach (var link in links)
				{
					try
					{
						// Files are opened through the file system behaviour of the external
						// system's own storage, while the converters run against the target
						// storage.
						var fileSystemBehaviour = externalSystem.Storage.GetFromApplicationLayerStorage(als => als.Context.Behaviours).FileSystemBehaviour;
						var inputStream = fileSystemBehaviour.Open(link.ToString());
						using (var streamReader = new StreamReader(inputStream))
						{
							var xmlFileContent = streamReader.ReadToEnd();
							// Placeholders are filled first from the external system item, then
							// from the target storage's context. Only after that is the text
							// parsed as XML.
							xmlFileContent = FormatUtility.Format(storage.Context, FormatUtility.Format(externalSystem, xmlFileContent));
							using (var reader = new StringReader(xmlFileContent))
							{
								var xmlSerializer = new XmlSerializer(typeof(Converter));
								var converter = (Converter)xmlSerializer.Deserialize(reader);
								converter.Run(storage, new ConverterOptions(ExternalServices.SystemEventLog, null, null));
							}
						}
					}
					catch (Exception e)
					{
						// On any exception in one link, the error is logged and false is returned
						// before Commit. Links after the failing one are not run.
						ExternalServices.SystemEventLog.LogError(0, "There was an error on executing linked converters from system {ExternalSystem}", externalSystem.GetDisplayName());
						e.LogException();
						return false;
					}
				}
				// Commit is reached only after every link has run without an exception.
				transactionScope.Commit();
			}
			return true;
		}
	}
}
