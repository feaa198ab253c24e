/*
 * Marks an entity's connection request as accepted. When the entity's AT_ID attribute holds an
 * absolute URI, it first notifies that remote endpoint. The action posts a JSON accept response
 * built from the stored connection request and target token, reads the reply with JSON or XML
 * formatters, and returns false if the reply does not validate. Any exception is logged and
 * becomes false, so the accepted flag is set only after every earlier step succeeded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Formatting;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Security.Connections;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    public class DistributionToConnectionAcceptedAction : WorkflowActionBase
    {
        private const string AT_ID = "AT_ID";
        /// <summary>
        /// Formatters used to read the reply body; they are built once per action instance and
        /// reused by each call.
        /// </summary>
        private readonly List<MediaTypeFormatter> _formatters;

        public DistributionToConnectionAcceptedAction()
        {
            _formatters = new List<MediaTypeFormatter> { new JsonMediaTypeFormatter(), new XmlMediaTypeFormatter() };
        }

        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            if (context == null) throw new ParameterException(nameof(context), nameof(Execute));
            if (entity == null) throw new ParameterException(nameof(entity), nameof(Execute));
            if (user == null) throw new ParameterException(nameof(user), nameof(Execute));

            try
            {
                var attId = entity.GetAttributeValue<string>(AT_ID);
                Uri attIdUri;
                // If AT_ID is missing or is not an absolute URI, no request is sent and the entity
                // is flagged as accepted straight away.
                if (Uri.TryCreate(attId, UriKind.Absolute, out attIdUri))
                {
                    using var client = new HttpClient();
                    client.BaseAddress = new Uri(attIdUri.AbsoluteUri);
                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                    var connectionRequest = entity.GetAttributeValue<ConnectionRequest>("application/x-attribute.connection-request-request");
                    
                    var targetToken = entity.GetAttributeValue<string>("application/x-attribute.connection-target-token");
                    // The relative path carries the LCID of the data culture, so en-US (LCID 1033)
                    // gives editor/1033/BasePlugin/Connect/RespondConnection. The post is awaited
                    // synchronously through Result.
                    var res = client.PostAsJsonAsync($"editor/{FrameworkServices.ExternalServices.GetDataCulture().LCID}/BasePlugin/Connect/RespondConnection",
                        new ConnectionRespond
                        {
                            IsAccepted = true,
                            SourceKey = connectionRequest.SourceKey,
                            SourceToken = connectionRequest.SourceToken,
                            TargetKey = entity.OriginKey,
                            TargetToken = targetToken
                        }).Result;

                    // A non-success status yields null instead of reading the body. Only a reply
                    // that passes Validate lets the action go on to set the flag.
                    var connectionRespondResponse = res?.IsSuccessStatusCode == true ? res.Content.ReadAsAsync<ConnectionRespondResponse>(_formatters).Result : null;
                    if (!connectionRespondResponse.Validate())
                        return false;
                }

                entity.SetAttributeValue("application/x-attribute.connection-request-accepted", true);
                return true;
            }
            catch (Exception e)
            {
                // Any exception thrown in the try block is logged as an error and reported as a
                // failed action instead of being rethrown.
                LoggingUtility.LogException(e, 0, null, TraceEventType.Error, false);
                return false;
            }
        }
    }
}
