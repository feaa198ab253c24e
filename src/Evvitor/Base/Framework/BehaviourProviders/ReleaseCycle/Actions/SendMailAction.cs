/*
 * Sends the notification mail for a task entity through the context's email behaviour when a
 * release-cycle transition runs. Execute returns false early when mail is disabled or has no
 * types, when no proxy can be built for the task, or when the task behaviour has no context.
 * Otherwise it fills a dictionary that maps placeholders such as [MESSAGE] or [Link:Process] to
 * functions of the culture. It passes that dictionary, the task proxy, the configured mail type
 * and the assignee key to PrepareAndSendEmail, whose result becomes the action's result.
 * AddFeatureTextReplacements adds tags for feature-conditional passages found in the mail
 * template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    /// <summary>
    /// In deutscher Sprache: Sendet Mail für Aufgaben
    /// </summary>
    public class SendMailAction : WorkflowActionBase
    {
        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            if (context == null) throw new ParameterException(nameof(context), nameof(Execute));
            if (entity == null) throw new ParameterException(nameof(entity), nameof(Execute));
            if (user == null) throw new ParameterException(nameof(user), nameof(Execute));

            var mailBehaviour = context.Behaviours.EmailBehaviour;
            //Abbruch, falls nicht aktiviert oder keine Mailtypen konfiguriert
            if (mailBehaviour?.IsEnabled != true || mailBehaviour.Types.IsEmpty())
                return false;

            //Taskproxy erstellen (wird für TextReplacements benötigt)
            var taskProxy = ProxyBase.Get(context, entity);
            if (taskProxy == null)
                //Wenn ausnahmsweise mal kein Taskproxy erstellt werden kann
                return false;

            var taskBehavior = context.Behaviours.TaskBehaviour;
            var feedbackBehavior = context.Behaviours.FeedbackBehaviour;

            // The related entity is optional. When it cannot be loaded, the related proxy stays
            // null and the process link falls back to the task itself.
            var taskRelatedKey = RelatedEntitiesContext.GetOriginKey(entity, taskBehavior.AttributeRelatedEntity);
            var taskRelatedEntity = entity.Storage.LoadByOriginKey<IEntity>(taskRelatedKey);
            var taskRelatedProxy = taskRelatedEntity != null ? ProxyBase.Get(context, taskRelatedEntity) : null;
            
            var infoMailType = entity.GetAttributeValue<string>("application/x-attribute.release-cycle.mail-type");

            var additionalTags = new Dictionary<string, Func<CultureInfo, string>>();

            // The assignee decides the link view mode. An assignee with the Editor role gets the
            // task behaviour's configured web view mode; anyone else, or no assignee at all, gets
            // "viewer".
            var sourceKey = RelatedEntitiesContext.GetOriginKey(entity, taskBehavior.AttributeAssignedTo);
            IUser sourceUser = !string.IsNullOrWhiteSpace(sourceKey) ? context.Storage.LoadByOriginKey<IUser>(sourceKey) : null;
            if (taskBehavior.Context == null)
                return false;
            var viewMode = sourceUser != null && sourceUser.IsInRole(Role.Editor) ? taskBehavior.Context.EvvitorWebViewMode : "viewer";

            // Feature tags are added first, so a fixed tag with the same key would overwrite them.
            AddFeatureTextReplacements(context, taskProxy, user, infoMailType, additionalTags);

            //ReleaseTask permalink
            additionalTags["[Link:ReleaseTask]"] =
                (c) => PermaLinkUtility.GetOrCreatePermaLink(context, entity, viewMode, "Index", "SystemTasks", "MyTasks");

            //FeedbackTask permalink
            additionalTags["[Link:FeedbackTask]"] =
                (c) => PermaLinkUtility.GetOrCreatePermaLink(context, entity, viewMode, "Index", "SystemTasks", "MyTasks");

            // Tag values are lambdas evaluated later for each culture. [MESSAGE] reads the task
            // description in the culture c being rendered, while the permalink tags ignore c.
            additionalTags["[MESSAGE]"] =
                (c) => StorageUtility.GetAttributeValue<string>(taskProxy.PrimaryEntity, taskBehavior.AttributeDescription, c);

            if (taskRelatedProxy?.FacetType != null)
            {
                // Uses a facet view keyed "Review" if one exists, and the facet type's default
                // view name otherwise, so the link always names a view. The comparison view name
                // on the next line is chosen the same way.
                var reviewFacetViewName = taskRelatedProxy.FacetType.OrderedFacetViews.Any(fv => fv.Key == "Review") ? "Review" : taskRelatedProxy.FacetType.DefaultViewName;
                var comparisonFacetViewName = taskRelatedProxy.FacetType.OrderedFacetViews.Any(fv => fv.Key == "Comparison") ? "Comparison" : taskRelatedProxy.FacetType.DefaultViewName;

                additionalTags["[Link:Process]"] =
                    (c) => PermaLinkUtility.GetOrCreatePermaLink(context, taskRelatedProxy.PrimaryEntity, viewMode, "Index", taskRelatedProxy.FacetType.Name);
                additionalTags["[Link:Comparison]"] =
                    (c) => PermaLinkUtility.GetOrCreatePermaLink(context, taskRelatedProxy.PrimaryEntity, viewMode, "Index", taskRelatedProxy.FacetType.Name, comparisonFacetViewName);
                additionalTags["[Link:Review]"] =
                    (c) => PermaLinkUtility.GetOrCreatePermaLink(context, taskRelatedProxy.PrimaryEntity, viewMode, "Index", taskRelatedProxy.FacetType.Name, reviewFacetViewName);

                // The feedback tags exist only when a feedback behaviour is configured; otherwise
                // these placeholders get no replacement here.
                if (feedbackBehavior != null)
                {
                    //FeedbackText = Description-Attribut
                    additionalTags["[FEEDBACKTEXT]"] =
                        (c) => StorageUtility.GetAttributeValue<string>(taskRelatedProxy.PrimaryEntity, feedbackBehavior.AttributeDescription, c);

                    //FeedbackNote    
                    additionalTags["[FEEDBACKNOTE]"] =
                        (c) => StorageUtility.GetAttributeValue<string>(taskRelatedProxy.PrimaryEntity, feedbackBehavior.AttributeFeedbackNote, c);
                }
            }
            else
            {
                // Without a related proxy that has a facet type, [Link:Process] points at the
                // task's own facet, and no comparison, review or feedback tags are added.
                additionalTags["[Link:Process]"] =
                    (c) => PermaLinkUtility.GetOrCreatePermaLink(context, taskProxy.PrimaryEntity, viewMode, "Index", taskProxy.FacetType.Name);
            }

            // sourceKey is passed even when it is empty or whitespace, the same case in which no
            // assignee was loaded.
            return mailBehaviour.PrepareAndSendEmail(taskProxy, infoMailType, additionalTags,
                                                     sourceKey
            );
        }

        /// <summary>
        /// Scans the template's subject and HTML body in every data culture for feature-conditional
        /// blocks and registers one tag per block. The tag resolves to the block's content when the
        /// feature id is activated in the context, and to null otherwise. Nothing is added when no
        /// mail type name is given or when the template item cannot be loaded. An unknown mail type
        /// name falls back to EmailType.Default.
        /// </summary>
        private void AddFeatureTextReplacements(IContext context, ProxyBase taskProxy, IUser user, string infoMailType, Dictionary<string, Func<CultureInfo, string>> additionalTextReplacements)
        {
            if (string.IsNullOrWhiteSpace(infoMailType))
            {
                return;
            }

            var mailBehavior = context.Behaviours.EmailBehaviour;
            if (!mailBehavior.Types.TryGetValue(infoMailType, out var mailType))
            {
                mailType = EmailType.Default;
            }

            var mailTemplateEntity = taskProxy.PrimaryEntity.Storage.LoadByOriginKey<IItem>(mailType.SettingKey);
            if (mailTemplateEntity == null)
            {
                return;
            }

            var cultures = user.Storage.GetDataCultures();
            foreach (var culture in cultures)
            {
                var subject = StorageUtility.GetAttributeValue<string>(mailTemplateEntity, mailBehavior.MailTemplateAttribute, culture);
                var body = StorageUtility.GetAttributeValue<string>(mailTemplateEntity, mailBehavior.MailTemplateHtmlAttribute, culture);

                // A culture missing either the subject or the body is skipped entirely, including
                // the field that is present.
                if (subject == null || body == null)
                {
                    continue;
                }

                var fileds = new[] { subject, body };
                var regEx = new FeatureConditionalContentRegex();

                foreach (var filed in fileds)
                {
                    var matches = regEx.Matches(filed);
                    foreach (Match match in matches)
                    {
                        var featureId = match.Groups["id"].Value;
                        var content = match.Groups["content"].Value;
                        var featureContentReplacment = context.ActivatedFeatures.Contains(featureId)
                             ? content : null;
                        // The key rebuilds the block from its id and content, so id X with content
                        // Hi gives [Feature:X:'Hi']. The same block found in several cultures or
                        // fields just writes the same key again.
                        var featureContentKey = $"[Feature:{featureId}:'{content}']";
                        // The replacement is captured per match, so each lambda returns its own
                        // value whatever culture it is called with.
                        additionalTextReplacements[featureContentKey] = _ => featureContentReplacment;
                    }
                }
            }
        }
    }
}
