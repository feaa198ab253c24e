/*
 * Wraps one Azure Service Bus client that is bound to a single entity. The constructor creates a
 * sender for that entity and, when a subscription is named, also builds a processor and starts it.
 * SendMessage turns the payload into JSON, copies the application properties onto the message and
 * sends it synchronously. A failed send is logged and returned as an error OperationResult instead
 * of being thrown. Messages that arrive go to the static handlers, which settle each message
 * themselves.
 */
using Azure.Messaging.ServiceBus;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.AzureServiceBus;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evvitor.Web.Services
{
    /// <summary>
    /// Sends payloads as JSON messages to the service bus entity of the connection string (its
    /// EntityPath, a topic or queue). With a subscription it also receives the messages of that
    /// topic subscription and hands them to <see cref="ActionHandlingUtilities.HandleActionMessage"/>.
    /// </summary>
    public class AzureServiceBusService : IServiceBusService
    {
        #region Private Fields

        private readonly ServiceBusClient _client;

        private readonly ServiceBusProcessor _processor;

        private readonly ServiceBusSender _sender;

        #endregion Private Fields

        #region Public Constructors

        public AzureServiceBusService(string connectionString, string subscription)
        {
            // The sender and the processor both use this path, so the connection string must name
            // the entity.
            var entityPath = ServiceBusConnectionStringProperties.Parse(connectionString).EntityPath;
            _client = new ServiceBusClient(connectionString);
            _sender = _client.CreateSender(entityPath);

            if (!string.IsNullOrWhiteSpace(subscription))
            {
                // With auto-completion off, ProcessMessageAsync has to complete or dead-letter
                // every message itself; a message it leaves unsettled stays locked and is
                // delivered again when its lock runs out.
                _processor = _client.CreateProcessor(entityPath, subscription, new ServiceBusProcessorOptions { AutoCompleteMessages = false });
                _processor.ProcessMessageAsync += ProcessMessageAsync;
                _processor.ProcessErrorAsync += ProcessErrorAsync;
                // Blocks until the processor has started, so a failure to start is thrown out of
                // the constructor.
                _processor.StartProcessingAsync().GetAwaiter().GetResult();
            }
        }

        #endregion Public Constructors

        #region Public Properties

        public int Sequence => 100;

        public string ServiceName => "Azure Service Bus Service";

        #endregion Public Properties

        #region Public Methods

        public OperationResult SendMessage<T>(T payload, string subject = null, string sessionId = null, Dictionary<string, object> applicationProperties = null)
        {
            var message = new ServiceBusMessage(JsonConvert.SerializeObject(payload))
            {
                ContentType = "application/json",
                Subject = subject,
                SessionId = sessionId
            };

            if (applicationProperties != null)
            {
                foreach (var property in applicationProperties)
                {
                    // The indexer is used rather than Add, so a key that is already set is
                    // overwritten instead of throwing.
                    message.ApplicationProperties[property.Key] = property.Value;
                }
            }

            try
            {
                // Waits for the send on the calling thread, so callers of this method block until
                // the send has finished.
                _sender.SendMessageAsync(message).GetAwaiter().GetResult();
                return new OperationResult(OperationResultType.Success);
            }
            catch (Exception ex)
            {
                ex.LogException(0, "Failed to send a message to the service bus.");
                // Callers never see the exception; they get only its message inside the error
                // result.
                return new OperationResult(OperationResultType.Error, ex.Message);
            }
        }

        #endregion Public Methods

        #region Private Methods

        private static Task ProcessErrorAsync(ProcessErrorEventArgs args)
        {
            // Only logs the error; the handler does not settle any message and does not stop the
            // processor.
            args.Exception.LogException(0, $"Service bus error ({args.ErrorSource}, {args.EntityPath}).");
            return Task.CompletedTask;
        }

        private static async Task ProcessMessageAsync(ProcessMessageEventArgs args)
        {
            // Invalid data and errors that will not go away go to the dead letter queue; processed
            // and not addressed messages are completed, so other handlers' messages are dropped here.
            var state = ActionHandlingUtilities.HandleActionMessage(args.Message.Body.ToString());
            if (state == MessageHandlerState.DataInvalid_NoRetry || state == MessageHandlerState.OtherError_NoRetry)
            {
                await args.DeadLetterMessageAsync(args.Message, state.ToString());
                return;
            }

            await args.CompleteMessageAsync(args.Message);
        }

        #endregion Private Methods
    }
}
