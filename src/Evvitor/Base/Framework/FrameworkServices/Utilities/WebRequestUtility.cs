using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Security.Connections;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using CloudEventsSpecVersion = CloudNative.CloudEvents.CloudEventsSpecVersion;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	/// <summary>
	/// Sends the events of a context (hooks, external systems) as CloudEvents over HTTP. The request
	/// is described by attributes of a configuration item: URL, HTTP method, headers (as
	/// "name=value;name=value") and basic authentication.
	/// </summary>
	public static class WebRequestUtility
	{
		private const string JSON_CONTENT_TYPE = "application/json";

		/// <summary>
		/// Sends the event about the proxy with the serialized data to the address that the
		/// configuration item names; when the configuration item is given as a proxy of another
		/// context too, the request attributes are read from that proxy's entity. True when the
		/// receiver accepted the event.
		/// </summary>
		public static bool CreateEventHttpRequest(this ProxyBase proxy, string eventType, IEntity configurationEntity, string serializedData,
			string urlAttributeType, string methodAttributeType, string headersAttributeType, string userNameAttributeType, string passwordAttributeType,
			ProxyBase configurationProxy = null)
		{
			var configuration = configurationProxy?.PrimaryEntity ?? configurationEntity;
			if (proxy?.Context == null || configuration == null)
			{
				return false;
			}

			var url = configuration.GetAttributeValue<string>(urlAttributeType, CultureInfo.InvariantCulture);
			var method = configuration.GetAttributeValue<string>(methodAttributeType, CultureInfo.InvariantCulture);
			var headers = configuration.GetAttributeValue<string>(headersAttributeType, CultureInfo.InvariantCulture).ParseConnectionString();
			var userName = configuration.GetAttributeValue<string>(userNameAttributeType, CultureInfo.InvariantCulture);
			var password = configuration.GetAttributeValue<string>(passwordAttributeType, CultureInfo.InvariantCulture);

			return proxy.Context.CreateEventHttpRequest<object>(url, eventType, out _, serializedData, method, headers, userName, password, false);
		}

		/// <summary>
		/// The connection request that the selected element received, when it has the given key:
		/// who asks (source element, type and address) and for which target type; the source's
		/// secret token is left out. Readers get no request information.
		/// </summary>
		public static OperationResult GetRequestInfo(FacetViewSelection selection, string requestKey, Role role)
		{
			if (role.In(Role.Access, Role.Viewer))
			{
				return new OperationResult().SetType(OperationResultType.UnAuthorized);
			}

			var request = selection?.FacetView.DataSource.GetProxy(selection)?.PrimaryEntity
				.GetAttributeValue<ConnectionRequest>(StorageAttributes.CONNECTION_REQUEST_REQUEST);
			if (request == null || string.IsNullOrEmpty(requestKey) || request.RequestKey != requestKey)
			{
				return new OperationResult().SetType(OperationResultType.NoChanges);
			}

			return new OperationDataResult<object>(new { request.RequestKey, request.SourceKey, request.SourceType, request.SourceUrl, request.TargetType }, OperationResultType.Success);
		}

		/// <summary>
		/// Wraps the JSON data into a CloudEvent of the context and returns it as a JSON object. With
		/// <see cref="CloudEventsSpecVersion.V1_0"/> the event has the attributes of CloudEvents 1.0;
		/// with null (CloudNative.CloudEvents 2 knows no older version) it is the project's
		/// <see cref="CloudEvent"/> of CloudEvents 0.1. The content type of the data is given back.
		/// </summary>
		public static JObject SerializeCloudEvent(IContext context, string eventType, string jsonData, CloudEventsSpecVersion specVersion, out string dataContentType)
		{
			dataContentType = JSON_CONTENT_TYPE;
			if (specVersion == null)
			{
				var legacyEvent = new CloudEvent(context, eventType, jsonData);
				dataContentType = legacyEvent.ContentType;
				return JObject.FromObject(legacyEvent);
			}

			var cloudEvent = new CloudNative.CloudEvents.CloudEvent(specVersion)
			{
				Id = Guid.NewGuid().ToShortGuidString(),
				Type = eventType,
				Source = new Uri(context.EvvitorWebApiBaseUrl, UriKind.RelativeOrAbsolute),
				Time = DateTimeOffset.UtcNow,
				DataContentType = JSON_CONTENT_TYPE,
			};
			var result = new JObject { [CloudEventsSpecVersion.SpecVersionAttribute.Name] = specVersion.VersionId };
			foreach (var attribute in cloudEvent.GetPopulatedAttributes())
			{
				result[attribute.Key.Name] = attribute.Key.Format(attribute.Value);
			}
			if (jsonData != null)
			{
				result["data"] = new JRaw(jsonData);
			}
			return result;
		}

		/// <summary>
		/// Sends an event of the context with the JSON data to the URL and reads the receiver's JSON
		/// answer. False, and the default answer, when the URL is missing, the request fails or the
		/// receiver refuses it; the failure is logged.
		/// </summary>
		public static bool CreateEventHttpRequest<TResponse>(this IContext context, string url, string eventType, out TResponse response, string jsonData,
			string method = null, IDictionary<string, string> headers = null, string userName = null, string password = null, bool readResponse = true)
		{
			response = default;
			if (context == null || string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
			{
				return false;
			}

			try
			{
				var cloudEvent = new CloudEvent(context, eventType, jsonData);
				using (var client = new HttpClient())
				using (var request = new HttpRequestMessage(new HttpMethod(string.IsNullOrWhiteSpace(method) ? "POST" : method.Trim().ToUpperInvariant()), uri))
				{
					request.Content = new StringContent(JsonConvert.SerializeObject(cloudEvent), Encoding.UTF8, JSON_CONTENT_TYPE);
					foreach (var header in headers ?? new Dictionary<string, string>())
					{
						request.Headers.TryAddWithoutValidation(header.Key, header.Value);
					}

					if (!string.IsNullOrEmpty(userName))
					{
						request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
							Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password)));
					}

					using (var answer = client.SendAsync(request).Result)
					{
						if (!answer.IsSuccessStatusCode)
						{
							context.EventLog.LogWarning(0, "The event {EventType} was refused by {Url}: {StatusCode}", eventType, uri.GetLeftPart(UriPartial.Path), (int)answer.StatusCode);
							return false;
						}

						if (readResponse)
						{
							var text = answer.Content.ReadAsStringAsync().Result;
							response = string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<TResponse>(text);
						}
						return true;
					}
				}
			}
			catch (Exception ex)
			{
				context.EventLog.LogException(ex, 0, "The event " + eventType + " could not be sent.");
				return false;
			}
		}
	}
}
