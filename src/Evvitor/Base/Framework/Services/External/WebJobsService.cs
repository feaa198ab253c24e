/*
 * Links and unlinks a storage with a web jobs service through an auth token stored under a fixed
 * origin key. Link raises the link event and then, in a transaction, runs the operation that
 * creates the token and informs the external system. Unlink raises the unlink event and removes
 * the token through the AuthTokenInformation view of the Automation facet. Update does nothing and
 * always reports success.
 */
using System.Threading;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.Services.External
{
	public class WebJobsService : IExternalSystem
	{
		/// <summary>
		/// Link creates the token under this key, and Unlink looks the token up by it.
		/// </summary>
		private const string AUTH_TOKEN_ORIGIN_KEY = "5365DD54-23A3-4EC0-9A45-2DA78BA88EF0";
		private const string CONFIGURATION_ATTRIBUTE_TYPE = "ATX_WEBJOBS_SERVICE";
		private const string CONFIGURATION_ITEM_TYPE = "OTX_WEBJOBS_SERVICE";
		private const string LINK_EVENT_TYPE = "systemLinked";
		private const string UNLINK_EVENT_TYPE = "systemUnlinked";

		public string ConfigurationAttributeType { get { return CONFIGURATION_ATTRIBUTE_TYPE; } }
		public string ConfigurationItemType { get { return CONFIGURATION_ITEM_TYPE; } }

		public bool Link(IStorageContext storageContext, IItem externalSystem)
		{
			// If the link event is refused, no token is created.
			if (!RaiseExternalSystemEvent(storageContext, externalSystem, LINK_EVENT_TYPE))
			{
				return false;
			}
			using (var transactionScope = new TransactionScope(storageContext.Storage))
			{
				var setting = new OperationSetting();
				setting.Settings.Add(new KeyValueSetting("ExternalSystemKey", externalSystem.OriginKey));
				setting.Settings.Add(new KeyValueSetting("AuthTokenOriginKey", AUTH_TOKEN_ORIGIN_KEY));
				setting.Settings.Add(new KeyValueSetting("Role", "Administrator"));

				var operation = new CreateTokenAndInformExternalSystem(storageContext.BaseContext, setting);
				// A failed token operation returns false before Commit.
				if (!operation.Run(storageContext.Storage, null))
				{
					return false;
				}
				transactionScope.Commit();
			}
			return true;
		}

		public bool Unlink(IStorageContext storageContext, IItem externalSystem)
		{
			// If the unlink event is refused, nothing is removed.
			if (!RaiseExternalSystemEvent(storageContext, externalSystem, UNLINK_EVENT_TYPE))
			{
				return false;
			}
			using (var transactionScope = new TransactionScope(storageContext.Storage))
			{
				// Without an Automation facet nothing is removed, yet the scope is committed and
				// true is returned.
				if (storageContext.Rules.Facets.TryGetValue("Automation", out var facet))
				{
					var contextToken = ContextToken.CreateContextToken(facet, storageContext, Role.Editor, storageContext.Storage.GetSystemUser(), facet.Type.FacetViews.GetValue("AuthTokenInformation"), CancellationToken.None);
					var proxy = contextToken.FacetView.DataSource.GetProxy(contextToken, AUTH_TOKEN_ORIGIN_KEY);
					// Here a missing token proxy makes Unlink return false without committing. No
					// not-deletable flag is cleared before Remove.
					if (proxy == null)
					{
						return false;
					}
					if (!contextToken.FacetView.DataSource.Remove(contextToken, proxy))
					{
						return false;
					}
				}
				transactionScope.Commit();
			}
			return true;
		}

		public bool Update(IItem externalSystem)
		{
			return true;
		}

		/// <summary>
		/// A false result from the storage metadata stops Link or Unlink before the transaction
		/// opens.
		/// </summary>
		protected bool RaiseExternalSystemEvent(IStorageContext storageContext, IItem externalSystem, string eventType)
		{
			return storageContext.StorageMetaData.RaiseExternalSystemEvent(externalSystem, eventType);
		}
	}
}
