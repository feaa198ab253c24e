/*
 * Asks a remote system, whose address is stored in the entity's AT_ID attribute, to open a
 * connection back to this entity as a release-cycle workflow step. Execute first makes that
 * address end with a slash. It then posts a ConnectionRequest, built from the entity and a freshly
 * created token, to the target's connect endpoint. When the reply validates, it stores both the
 * reply and the token on the entity. An address that is not an absolute URI skips the request and
 * still reports success, and any exception is logged and turns into false.
 */
using Evvitor;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security.Connections;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection.Emit;
using System.Security;
using System.Web;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
	public class DistributionToConnectionRequestingAction : WorkflowActionBase
	{
		private const string AT_ID = "AT_ID";
		/// <summary>
		/// Formatters used only to read the reply body, so either a JSON or an XML reply can be
		/// parsed.
		/// </summary>
		private readonly List<MediaTypeFormatter> _formatters;
		public DistributionToConnectionRequestingAction()
		{
			_formatters = new List<MediaTypeFormatter> { new JsonMediaTypeFormatter(), new XmlMediaTypeFormatter() };
		}

		public override bool Execute(Services.ContextService.IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
		{
			if (context == null) { throw new ParameterException(nameof(context), nameof(Execute)); }
			if (entity == null) { throw new ParameterException(nameof(entity), nameof(Execute)); }
			if (user == null) { throw new ParameterException(nameof(user), nameof(Execute)); }

			try
			{
				var attrValue = entity.GetAttributeValue<string>(AT_ID);
				var trailingSlash = VirtualPathUtility.AppendTrailingSlash(attrValue);
				if (attrValue != trailingSlash)
				{
					entity.SetAttributeValue(AT_ID, CultureInfo.InvariantCulture, trailingSlash);
				}

				attrValue = trailingSlash;
				if (Uri.TryCreate(attrValue, UriKind.Absolute, out var distributionTargetUri))
				{
					using (var httpClient = new HttpClient())
					{
						// Created before the request so the same token is both sent to the target
						// and, on success, kept on the entity.
						var sourceToken = entity.CreateToken();
						httpClient.BaseAddress = new Uri(distributionTargetUri.AbsoluteUri, UriKind.Absolute);
						httpClient.DefaultRequestHeaders.Accept.Clear();
						httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
						// Blocks on .Result. The path carries the LCID of the data culture, for
						// example 1033 for en-US.
						var response = httpClient.PostAsJsonAsync($"editor/{ExternalServices.GetDataCulture().LCID}/BasePlugin/Connect/RequestConnection",
							new ConnectionRequest
							{
								SourceKey = entity.OriginKey,
								SourceToken = sourceToken,
								SourceType = entity.Type,
								SourceUrl = context?.EvvitorWebAppUrl,
								RequestKey = ConnectionExtensions.CreateRequestKey(),
								TargetType = "OTX_MASTER_STORAGE",
							}).Result;
						// A missing response or a non-success status leaves result null, and the
						// outcome then depends on Validate.
						var result = response?.IsSuccessStatusCode == true
							? response.Content.ReadAsAsync<ConnectionRequestResponse>(_formatters).Result
							: null;
						if (result.Validate())
						{
							entity.SetAttributeValue("application/x-attribute.connection-request-response", result);
							entity.SetAttributeValue("application/x-attribute.connection-source-token", sourceToken);
						}
						else
						{
							return false;
						}
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				// The failure is logged and reported as false instead of propagating out of the
				// transition.
				ex.LogException();
				return false;
			}
		}
	}
}
