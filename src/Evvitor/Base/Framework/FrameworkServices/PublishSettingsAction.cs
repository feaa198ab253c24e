/*
 * Publishes the settings of a system setting contact entity as JSON into the "navigator" table of
 * the registered table storage service. The action is offered only while the entity's changed-on
 * time is later than its published-on time. Execute repeats that check and then reads the entity's
 * AT_ID, which becomes the id of the stored row. It collects the facet view groups other than Name
 * and Identifier and builds nested JSON keyed by their API names. It writes the JSON and, on
 * success, stamps the published-on time, which turns the action off again.
 */
namespace Evvitor.Base.Framework.FrameworkServices
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Linq;
	using System.Threading.Tasks;
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Method;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Utilities;

	/// <summary>
	/// The <see cref="PublishSettingsAction"/> implements a view content action that publishes settings from a system setting contact.
	/// </summary>
	[SuppressMessage("StyleCop.CSharp.OrderingRules", "SA1201:Elements should appear in the correct order", Justification = "Reviewed.")]
	public class PublishSettingsAction : IViewContentAction, ILongRunningAction
	{
		/// <summary>
		/// The ATX_CHNG_ON.
		/// </summary>
		private const string ATTRIBUTE_TYPE_CHANGED_ON = "ATX_CHNG_ON";

		/// <summary>
		/// The AT_ID.
		/// </summary>
		private const string ATTRIBUTE_TYPE_ID = "AT_ID";

		/// <summary>
		/// The ATX_PUBLISHED_ON.
		/// </summary>
		private const string ATTRIBUTE_TYPE_PUBLISHED_ON = "ATX_PUBLISHED_ON";

		/// <summary>
		/// The excluded group keys.
		/// </summary>
		private readonly string[] EXCLUDED_GROUP_KEYS = ["Name", "Identifier"];

		/// <summary>
		/// The OTX_SYSSETTING_CONTACT.
		/// </summary>
		private const string CONTACT_ENTITY_TYPE = "OTX_SYSSETTING_CONTACT";

		/// <summary>
		/// The navigator.
		/// </summary>
		private const string SETTINGS_TABLE_NAME = "navigator";

		/// <inheritdoc />
		public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
		{
			if (selection is null)
			{
				return new OperationDataResult<bool>(false, OperationResultType.Success);
			}

			var entity = GetProxy(selection)?.PrimaryEntity;

			if (entity is null)
			{
				return new OperationDataResult<bool>(false, OperationResultType.Success);
			}

			if (entity.Type != CONTACT_ENTITY_TYPE)
			{
				return new OperationDataResult<bool>(false, OperationResultType.Success);
			}

			// Missing values fall back so that a pending change is assumed: an unset published-on
			// becomes MinValue and an unset changed-on becomes MaxValue. For example, changed
			// 10:00 and published 09:59 gives true, while published 10:05 gives false.
			var attributeTypePublishedOn = entity.GetAttributeValue<DateTime>(ATTRIBUTE_TYPE_PUBLISHED_ON, DateTime.MinValue, CultureInfo.InvariantCulture);
			var attributeTypeChangedOn = entity.GetAttributeValue<DateTime>(ATTRIBUTE_TYPE_CHANGED_ON, DateTime.MaxValue, CultureInfo.InvariantCulture);

			return attributeTypeChangedOn > attributeTypePublishedOn;
		}

		/// <inheritdoc />
		public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
		{
			// Execute repeats the check, so a call that skips CanExecute still publishes only when
			// there is a selected contact entity with a pending change.
			if (!CanExecute(selection).Data)
			{
				return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_ExceptionOccured);
			}

			var proxy = GetProxy(selection);

			var id = proxy.PrimaryEntity.GetAttributeValue<string>(ATTRIBUTE_TYPE_ID, CultureInfo.InvariantCulture);

			if (string.IsNullOrEmpty(id))
			{
				return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_InvalidOperation);
			}

			var token = ContextToken.CreateContextTokenWithExtendedFilters(selection.Token, proxy.PrimaryEntity.Type);

			// The groups are filtered by their text key, so the Name and Identifier groups are
			// left out of the JSON.
			var groups = selection.Token.FacetView.DataSource.GetGroups(token).Where(g => !g.TextKey.In(EXCLUDED_GROUP_KEYS));

			if (groups.IsEmpty())
			{
				return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error, Resources.OpResult_ExceptionOccured);
			}

			// A null result means at least one property had no value; this is reported as missing
			// required fields and nothing is published.
			var jsonString = CreateJson(proxy, selection, groups);

			if (string.IsNullOrEmpty(jsonString))
			{
				return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Warning, Resources.OpResult_ElementRequiredFieldsNotEntered);
			}

			// The asynchronous publish is awaited synchronously by blocking on Result.
			var publishResult = Publish(selection.Token.Context, id, jsonString).Result;

			if (!publishResult)
			{
				return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Warning, Resources.OpResult_ActionCouldNotBePerformed);
			}

			// The time is set three seconds in the future, so CanExecute stays false until
			// changed-on passes that moment.
			proxy.PrimaryEntity.SetAttributeValue(ATTRIBUTE_TYPE_PUBLISHED_ON, CultureInfo.InvariantCulture, DateTime.Now.AddSeconds(3));

			return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(updateAll: true), OperationResultType.Success);
		}

		/// <summary>
		/// Creates the json.
		/// </summary>
		/// <param name="proxy">The proxy.</param>
		/// <param name="selection">The selection.</param>
		/// <param name="groups">The groups.</param>
		/// <returns>The json string, or null if a property has no value.</returns>
		private string CreateJson(ProxyBase proxy, FacetViewSelection selection, IEnumerable<FacetViewGroup> groups)
		{
			// The result has the shape group API name to property API name to value. For example,
			// a group "Mail" with property "Host" set to "smtp" gives {"Mail":{"Host":"smtp"}}.
			var groupsDictionary = new Dictionary<string, Dictionary<string, object>>();

			foreach (var group in groups)
			{
				if (!FrameworkServicesLocalizationUtility.TryGetApiName(group, selection.Token.Context.Storage, out var groupApiName))
				{
					continue;
				}

				foreach (var property in group.Properties)
				{
					var propertyValue = property.Getter.Invoke(proxy, selection.Token);

					// The null check runs before the API name lookup, so even a property that
					// would be skipped for lacking an API name aborts the whole JSON when its
					// value is null.
					if (propertyValue == null)
					{
						return null;
					}

					if (!FrameworkServicesLocalizationUtility.TryGetApiName(property, selection.Token.Context.Storage, out var propertyApiName))
					{
						continue;
					}

					// A group's entry is created only when its first named property is added, so
					// groups without any named property are absent. If every group is skipped, the
					// result is "{}", which still gets published.
					if (!groupsDictionary.ContainsKey(groupApiName))
					{
						groupsDictionary[groupApiName] = new Dictionary<string, object>();
					}

					// Dictionary.Add throws if two properties in one group resolve to the same API
					// name.
					groupsDictionary[groupApiName].Add(propertyApiName, propertyValue);
				}
			}

			return Newtonsoft.Json.JsonConvert.SerializeObject(groupsDictionary);
		}

		/// <summary>
		/// Gets the proxy.
		/// </summary>
		/// <param name="selection">The selection.</param>
		/// <returns>The proxy of the selection.</returns>
		private ProxyBase GetProxy(FacetViewSelection selection)
		{
			return selection.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
		}

		/// <summary>
		/// Publishes the specified context.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="id">The id.</param>
		/// <param name="jsonString">The json string.</param>
		/// <returns>True, if the settings were published, otherwise false.</returns>
		private async Task<bool> Publish(IContext context, string id, string jsonString)
		{
			// The service is resolved on each publish; when none is registered, a warning is
			// logged and false makes Execute return a warning result.
			var tableStorageService = ServiceLocator.Current.GetService<ITableStorageService>();

			if (tableStorageService is null)
			{
				LoggingUtility.LogWarning(context.EventLog, default(int), "No table storage service registered for usage of PublishSettingsAction.");
				return false;
			}

			return await tableStorageService.AddOrUpdate(context, id, SETTINGS_TABLE_NAME, jsonString);
		}
	}
}
