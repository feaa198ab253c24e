/*
 * Transition step that tells a remote master storage that a connection request was accepted. After
 * the base step runs, the stored AT_ID address, the stored connection request and the target token
 * are combined into an accepted response. That response is posted to the remote RespondConnection
 * endpoint, and the reply is read back with JSON or XML formatters. A validated reply yields the
 * established code; any other outcome yields the requested code, including an unusable address or
 * an exception.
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
	public class ToConnectionAccepted : ReleaseCycleTransitionImplementationBase
	{
		#region ToConnectionAccepted members

		#region Private members

		/// <summary>
		/// Formatters for reading the reply body. The request asks for JSON, but an XML reply can
		/// still be read.
		/// </summary>
		private readonly List<MediaTypeFormatter> _formatters;

		#endregion Private members

		#region Public constructors

		public ToConnectionAccepted(IContext context, ReleaseCycleTransition transition) : base(context, transition)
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
				// If AT_ID holds no absolute URI, no call is made and the requested code is
				// returned.
				if (Uri.TryCreate(StorageUtility.GetAttributeValue<string>(entity, "AT_ID"), UriKind.Absolute, out masterAddress))
				{
					using (var client = new HttpClient())
					{
						client.BaseAddress = new Uri(masterAddress.AbsoluteUri);
						client.DefaultRequestHeaders.Accept.Clear();
						client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
						var request = StorageUtility.GetAttributeValue<ConnectionRequest>(entity, "application/x-attribute.connection-request-request");
						var targetToken = StorageUtility.GetAttributeValue<string>(entity, "application/x-attribute.connection-target-token");
						// The path is relative to the base address and embeds the data culture's
						// LCID, for example 1033 for en-US. .Result blocks until the post
						// completes.
						var response = client.PostAsJsonAsync($"editor/{ExternalServices.GetDataCulture().LCID}/BasePlugin/Connect/RespondConnection", new ConnectionRespond()
						{
							IsAccepted = true,
							SourceKey = request.SourceKey,
							SourceToken = request.SourceToken,
							TargetKey = entity.OriginKey,
							TargetToken = targetToken
						}).Result;
						// A missing response or a non-success status leaves message null.
						var message = response?.IsSuccessStatusCode == true ? response.Content.ReadAsAsync<ConnectionRespondResponse>(_formatters).Result : null;
						if (message.Validate())
						{
							return "AVTX_CONNECTION_ESTABLISHED";
						}
					}
				}
			}
			catch (Exception exception)
			{
				// Exceptions are logged and swallowed, so the transition still returns a result
				// code.
				LoggingUtility.LogException<Exception>(exception, 0, null, TraceEventType.Error, false);
			}
			return "AVTX_CONNECTION_REQUESTED";
		}

		#endregion Public methods

		#endregion ToConnectionAccepted members
	}
}
