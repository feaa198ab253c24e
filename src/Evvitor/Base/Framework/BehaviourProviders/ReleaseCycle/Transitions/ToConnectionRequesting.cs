/*
 * Transition step that opens a connection request to a remote master storage. It normalizes the
 * entity's AT_ID address to end with a slash and creates a token for the entity. It then posts a
 * ConnectionRequest describing this entity and this web app to the remote RequestConnection
 * endpoint. A validated reply is stored on the entity together with the token and yields the
 * requested code; every other outcome, including an exception, yields the disconnected code.
 */
using Evvitor.Base.Framework.Security.Connections;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Transitions
{
	[Obsolete("Refactor to workflow action.")]
	public class ToConnectionRequesting : ReleaseCycleTransitionImplementationBase
	{
		#region ToConnectionRequesting members

		#region Private members

		private const string AT_ID = "AT_ID";
		private readonly List<MediaTypeFormatter> _formatters;

		#endregion Private members

		#region Public constructors

		public ToConnectionRequesting(IContext context, ReleaseCycleTransition transition) : base(context, transition)
		{
			_formatters = new List<MediaTypeFormatter>
			{
				new JsonMediaTypeFormatter(),
				new XmlMediaTypeFormatter()
			};
		}

		#endregion Public constructors

		#region Public methods

		public override string Execute(IEntity entity, IEntity parentEntity, IUser user)
		{
			base.Execute(entity, parentEntity, user);
			try
			{
				var masterAddress = StorageUtility.GetAttributeValue<string>(entity, AT_ID);
				var appendTrailingSlash = VirtualPathUtility.AppendTrailingSlash(masterAddress);
				// The attribute is rewritten only when the slash was actually missing.
				if (masterAddress != appendTrailingSlash)
				{
					StorageUtility.SetAttributeValue(entity, AT_ID, CultureInfo.InvariantCulture, appendTrailingSlash);
				}
				masterAddress = appendTrailingSlash;
				Uri uri;
				if (Uri.TryCreate(masterAddress, UriKind.Absolute, out uri))
				{
					using (var client = new HttpClient())
					{
						var token = entity.CreateToken();
						client.BaseAddress = new Uri(uri.AbsoluteUri, UriKind.Absolute);
						client.DefaultRequestHeaders.Accept.Clear();
						client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
						// SourceUrl is null when there is no context. RequestKey is created afresh
						// on every call.
						var response = client.PostAsJsonAsync($"editor/{ExternalServices.GetDataCulture().LCID}/BasePlugin/Connect/RequestConnection", new ConnectionRequest()
						{
							SourceKey = entity.OriginKey,
							SourceToken = token,
							SourceType = entity.Type,
							SourceUrl = Context?.EvvitorWebAppUrl,
							RequestKey = ConnectionExtensions.CreateRequestKey(),
							TargetType = "OTX_MASTER_STORAGE"
						}).Result;
						var message = response?.IsSuccessStatusCode == true ? response.Content.ReadAsAsync<ConnectionRequestResponse>(_formatters).Result : null;
						if (message.Validate())
						{
							// The reply and the source token are saved only after validation, so a
							// failed request leaves both attributes as they were.
							StorageUtility.SetAttributeValue(entity, "application/x-attribute.connection-request-response", message);
							StorageUtility.SetAttributeValue(entity, "application/x-attribute.connection-source-token", token);
							return "AVTX_CONNECTION_REQUESTED";
						}
					}
				}
			}
			catch (Exception exception)
			{
				LoggingUtility.LogException<Exception>(exception, 0, null, TraceEventType.Error, false);
			}
			return "AVTX_CONNECTION_DISCONNECTED";
		}

		#endregion Public methods

		#endregion ToConnectionRequesting members
	}
}
