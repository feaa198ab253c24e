/*
 * Transition step that tells a remote master storage that a connection request was declined. It
 * reads the AT_ID address, the stored connection request and the target token from the entity. It
 * then posts a response with IsAccepted false to the remote RespondConnection endpoint and reads
 * the reply with JSON or XML formatters. A validated reply yields the disconnected code; a bad
 * address, an unsuccessful call, an invalid reply or an exception all yield the requested code.
 */
using Evvitor.Base.Framework.Security.Connections;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Transitions
{
	[Obsolete("Refactor to workflow action.")]
	public class ToConnectionDeclined : ReleaseCycleTransitionImplementationBase
	{
		#region ToConnectionDeclined members

		#region Private members

		private readonly List<MediaTypeFormatter> _formatters;

		#endregion Private members

		#region Public constructors

		public ToConnectionDeclined(IContext context, ReleaseCycleTransition transition) : base(context, transition)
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
				Uri masterAddress;
				// The address is used exactly as stored, without adding a trailing slash. That
				// slash decides how the relative path below resolves against the base address.
				if (Uri.TryCreate(StorageUtility.GetAttributeValue<string>(entity, "AT_ID"), UriKind.Absolute, out masterAddress))
				{
					using (var client = new HttpClient())
					{
						var token = entity.CreateToken();
						client.BaseAddress = new Uri(masterAddress.AbsoluteUri);
						client.DefaultRequestHeaders.Accept.Clear();
						client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
						var request = StorageUtility.GetAttributeValue<ConnectionRequest>(entity, "application/x-attribute.connection-request-request");
						var targetToken = StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.connection-target-token");
						// The payload matches the accepted case except for IsAccepted. The source
						// key and token echo the stored request, and the target key is this
						// entity's origin key.
						var response = client.PostAsJsonAsync($"editor/{ExternalServices.GetDataCulture().LCID}/BasePlugin/Connect/RespondConnection", new ConnectionRespond()
						{
							IsAccepted = false,
							SourceKey = request.SourceKey,
							SourceToken = request.SourceToken,
							TargetKey = entity.OriginKey,
							TargetToken = targetToken
						}).Result;
						var message = response?.IsSuccessStatusCode == true ? response.Content.ReadAsAsync<ConnectionRespondResponse>(_formatters).Result : null;
						if (message.Validate())
						{
							return "AVTX_CONNECTION_DISCONNECTED";
						}
					}
				}
			}
			catch (Exception exception)
			{
				// Any exception from reading attributes, posting or parsing the reply is logged,
				// and the method falls through to the requested code.
				LoggingUtility.LogException<Exception>(exception, 0, null, TraceEventType.Error, false);
			}
			return "AVTX_CONNECTION_REQUESTED";
		}

		#endregion Public methods

		#endregion ToConnectionDeclined members
	}
}
