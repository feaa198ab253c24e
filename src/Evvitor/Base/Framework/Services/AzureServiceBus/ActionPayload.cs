/*
 * Carries a feedback action over the service bus as plain properties. FromDialogProxy fills a new
 * payload from the dialog entity and the token's context. It reads the dialog's attributes with
 * the invariant culture and turns the type and urgency value keys into API names through the
 * localization utility. It stamps a fresh GUID, the current UTC time and the event "created".
 * RelatedToElement.FromEntity then resolves the referenced entity, moving to its element container
 * when the release behaviour marks it as a version.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Configuration;

namespace Evvitor.Base.Framework.Services.AzureServiceBus
{
    /// <summary>
    /// A feedback action as it travels over the service bus: sent when an action is created here,
    /// received when the action service creates or updates one.
    /// </summary>
    public class ActionPayload
    {
        public string Id { get; set; }

        public string Event { get; set; }

        public string Type { get; set; }

        public string SubType { get; set; }

        public string Severity { get; set; }

        /// <summary>
        /// An LCID number, not a culture name; FromDialogProxy copies the context's default data
        /// culture LCID.
        /// </summary>
        public int Culture { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Nullable, so an action can travel without a due date.
        /// </summary>
        public DateTime? DueDate { get; set; }

        public string AssignedTo { get; set; }

        public List<string> Participants { get; set; }

        public string SentBy { get; set; }

        /// <summary>
        /// FromDialogProxy sets this from DateTime.UtcNow, so it holds UTC.
        /// </summary>
        public DateTime SentOn { get; set; }

        public string Company { get; set; }

        public EvvitorCoreContext Context { get; set; }

        public RelatedToElement RelatedTo { get; set; }

        /// <summary>
        /// Builds the payload of a new feedback action from the dialog the user filled in, sent by
        /// the token's user now and related to the element the dialog was opened for.
        /// </summary>
        public static ActionPayload FromDialogProxy(ContextToken token, ProxyBase dialogProxy, ProxyBase relatedProxy)
        {
            // dialogProxy and token are dereferenced without a check and must not be null.
            // relatedProxy may be null: its PrimaryEntity is then passed as null and RelatedTo
            // ends up null.
            var dialog = dialogProxy.PrimaryEntity;
            var storage = token.Context.Storage;
            // For SubType and Severity a stored value key K becomes "ValueType.K" before its API
            // name is looked up in the storage. ProductEnvironmentId comes from the
            // EvvitorOpsServiceClientId application setting.
            return new ActionPayload
            {
                AssignedTo = RelatedEntitiesContext.GetOriginKey(dialog, "ATX_ASSIGNED_TO"),
                Participants = RelatedEntitiesContext.GetOriginKeys(dialog, "ATX_PARTICIPANTS").ToList(),
                Company = token.Context.CompanyId,
                Context = new EvvitorCoreContext
                {
                    ProductId = "evvitor",
                    ProductEnvironmentId = WebConfigurationManager.AppSettings["EvvitorOpsServiceClientId"],
                    ProductInstanceId = ContextUtility.GetContextTenant(token.Context)
                },
                Id = Guid.NewGuid().ToString(),
                Event = "created",
                Type = "feedback",
                SubType = FrameworkServicesLocalizationUtility.GetApiName(FrameworkServicesLocalizationUtility.AsLocalizable(
                    "ValueType." + dialog.GetAttributeValue<string>("ATX_FEEDBACK_ACTION_TYPE", CultureInfo.InvariantCulture)), storage),
                Severity = FrameworkServicesLocalizationUtility.GetApiName(FrameworkServicesLocalizationUtility.AsLocalizable(
                    "ValueType." + dialog.GetAttributeValue<string>("ATX_FEEDBACK_URGENCY", CultureInfo.InvariantCulture)), storage),
                Culture = token.Context.DefaultDataCulture.LCID,
                Title = dialog.GetAttributeValue<string>("ATX_FEEDBACK_NAME", CultureInfo.InvariantCulture),
                Description = dialog.GetAttributeValue<string>("ATX_FEEDBACK_ACTION_DESC", CultureInfo.InvariantCulture),
                DueDate = dialog.GetAttributeValue<DateTime?>("ATX_DESIRED_FEEDBACK_DATE", CultureInfo.InvariantCulture),
                SentBy = token.User?.OriginKey,
                SentOn = DateTime.UtcNow,
                RelatedTo = RelatedToElement.FromEntity(token, relatedProxy?.PrimaryEntity)
            };
        }

        /// <summary>
        /// The product installation the action belongs to.
        /// </summary>
        public class EvvitorCoreContext
        {
            public string ProductId { get; set; }

            public string ProductEnvironmentId { get; set; }

            public string ProductInstanceId { get; set; }
        }

        /// <summary>
        /// The element an action refers to: the element's key and, for a version, the version's.
        /// </summary>
        public class RelatedToElement
        {
            public string Id { get; set; }

            /// <summary>
            /// Set only when the related entity is a version; otherwise it stays null.
            /// </summary>
            public string VersionId { get; set; }

            public static RelatedToElement FromEntity(ContextToken token, IEntity entity)
            {
                // Without an entity there is nothing to relate to, so the payload gets no
                // RelatedTo.
                if (entity == null)
                {
                    return null;
                }

                var release = token.Context.Behaviours.ReleaseBehaviour;
                // A context without a release behaviour treats every entity as a plain element.
                if (release != null && release.IsVersionEntity(entity))
                {
                    // Id falls back to the version's own key when no container is found, so Id and
                    // VersionId can then be equal.
                    return new RelatedToElement { Id = release.GetElementContainer(entity)?.OriginKey ?? entity.OriginKey, VersionId = entity.OriginKey };
                }

                return new RelatedToElement { Id = entity.OriginKey };
            }
        }
    }
}
