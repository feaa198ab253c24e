/*
 * Pushes each feedback item stored with the feedback action type onto the action service bus as a
 * newly created action. Run takes the bus service from the service locator and builds a privileged
 * token for the Grid view of the Feedbacks facet. It then queries the matching object items and
 * sends each one through SendNewFeedbackActionOverServiceBus. That method maps the feedback's
 * attributes and relations to an ActionPayload, turns the type and urgency values into API names,
 * and sends the payload. Reads go through the context's storage, and Run returns true once every
 * feedback has been sent.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.AzureServiceBus;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    /// <summary>
    /// Migrates a (possibly) existing external feedback usage to
    /// the expected behaviour of the Evvitor-OPS feedback usage.
    /// </summary>
    public class MigrateFeedbackExternalUsage : StorageConverter.CustomStorageOperationBase
    {
        private const string FEEDBACK_ACTION_TYPE = "OTX_FEEDBACK_ACTION";
        private readonly IContext _context;

        public MigrateFeedbackExternalUsage(IContext context)
        {
            _context = context;
        }

        public override bool Run(IStorage storage, StorageConverter.ConverterOptions options)
        {
            var busService = ServiceLocator.Current.GetService<IActionServiceBusService>();

            // Throws rather than returning false, so a missing bus service surfaces as an error
            // instead of as an unchanged result.
            if (busService == null)
            {
                throw new InvalidOperationException("No service bus Service registered to push data.");
            }

            var facet = _context.Rules.Facets["Feedbacks"];
            var facetView = facet.Type.FacetViews["Grid"];
            var token = Configuration.Rules.ContextToken.CreatePrivilegedMasterContextToken(_context,
                facet.Type.Name, facetView.Key);

            // The query is limited to IItem entities of the feedback action type with item kind
            // OBJ. Results are ordered by the Grid view's order and read under the privileged
            // token.
            var feedbacks = _context.Storage.FindEntities(facetView.OrderBy, -1, typeof(IItem).YieldThis(),
                FEEDBACK_ACTION_TYPE.YieldThis(), itemKindFilter: ItemKind.OBJ.YieldThis(), contextToken: token);

            foreach (var feedback in feedbacks)
            {
                SendNewFeedbackActionOverServiceBus(token, busService, feedback);
            }

            return true;
        }

        private void SendNewFeedbackActionOverServiceBus(Configuration.Rules.ContextToken token, IActionServiceBusService busService, IEntity feedback)
        {
            // The current UTC time is passed as the fallback value for the sent-on attribute.
            // Sender, behaviour and related entity are all resolved before the payload is built.
            var sentOn = feedback.GetAttributeValue("ATX_FEEDBACK_SENT_ON", DateTime.UtcNow, CultureInfo.InvariantCulture);
            var sentBy = RelatedEntitiesContext.GetOriginKey(feedback, "ATX_FEEDBACK_SENT_BY", CultureInfo.InvariantCulture);
            var feedbackBehaviour = _context.Behaviours.FeedbackBehaviour;
            var relatedToEntity = feedbackBehaviour.GetRelatedEntityFromFeedback(_context, feedback);

            // Each call creates a fresh Guid Id with the event "created", so running the migration
            // twice sends a second set of actions with new Ids. The company comes from the token's
            // context, and the product instance from the context tenant. The environment id comes
            // from the EvvitorOpsServiceClientId app setting, which WebConfigurationManager
            // returns as null when it is missing.
            var actionToSend = new ActionPayload
            {
                AssignedTo = RelatedEntitiesContext.GetOriginKey(feedback, "ATX_ASSIGNED_TO"),
                Participants = RelatedEntitiesContext.GetOriginKeys(feedback, "ATX_PARTICIPANTS").ToList(),
                Company = token.Context.CompanyId,
                Context = new ActionPayload.EvvitorCoreContext
                {
                    ProductId = "evvitor",
                    ProductEnvironmentId = WebConfigurationManager.AppSettings["EvvitorOpsServiceClientId"],
                    ProductInstanceId = ContextUtility.GetContextTenant(token.Context)
                },
                Id = Guid.NewGuid().ToString(),
                Event = "created",
                Type = "feedback",
                Culture = token.Context.DefaultDataCulture.LCID,
                Title = feedback.GetAttributeValue<string>("ATX_FEEDBACK_NAME", CultureInfo.InvariantCulture),
                Description = feedback.GetAttributeValue<string>("ATX_FEEDBACK_ACTION_DESC", CultureInfo.InvariantCulture) is string description
                    ? Regex.Replace(description, @"(<\?xml[^\>]+\?>)|<!--(.*?)-->", "") : null, // Remove xml declaration and/or html comments
                DueDate = feedback.GetAttributeValue<DateTime?>("ATX_DESIRED_FEEDBACK_DATE", CultureInfo.InvariantCulture),
                RelatedTo = ActionPayload.RelatedToElement.FromEntity(token, relatedToEntity)
            };

            // The stored type value becomes a localizable key by prefixing "ValueType.", so a
            // value X becomes "ValueType.X", and that key's API name becomes SubType. A missing
            // value leaves just "ValueType.".
            var feedbackType = feedback.GetAttributeValue<string>("ATX_FEEDBACK_ACTION_TYPE", CultureInfo.InvariantCulture);
            actionToSend.SubType = FrameworkServicesLocalizationUtility.GetApiName(FrameworkServicesLocalizationUtility.AsLocalizable("ValueType." + feedbackType),
                token.Context.Storage);

            // Urgency is mapped the same way into Severity.
            var feedbackSeverity = feedback.GetAttributeValue<string>("ATX_FEEDBACK_URGENCY", CultureInfo.InvariantCulture);
            actionToSend.Severity = FrameworkServicesLocalizationUtility.GetApiName(FrameworkServicesLocalizationUtility.AsLocalizable("ValueType." + feedbackSeverity),
                token.Context.Storage);

            // sentOn and sentBy were read at the start of the method and are assigned only now,
            // after the initializer.
            actionToSend.SentOn = sentOn;
            actionToSend.SentBy = sentBy;

            // One bus message is sent per feedback. Any exception here ends Run before the
            // remaining feedbacks are sent, because the loop catches nothing.
            busService.SendActionCreateOrUpdate(actionToSend);
        }
    }
}
