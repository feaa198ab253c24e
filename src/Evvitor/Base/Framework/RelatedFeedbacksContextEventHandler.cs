/*
 * Keeps feedback participants in step with relation changes when either end of a relation is an
 * OTX_FEEDBACK item. On an add, SetParticipants runs for the feedback item with the other end as
 * argument; on a removal, ClearParticipants runs for the feedback item. The context side is
 * checked first and returns early, so when both ends are feedback items only the context one is
 * updated. The type check uses ordinal, case-sensitive equality.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Used to handle the add and removal of related objects.
    /// Depending on the current configured method, this handler will update or add the related feedback participant attributes.
    ///  Refer for example to <see cref="FeedbackBehaviour.SetParticipants"/>.
    /// </summary>
    public class RelatedFeedbacksContextEventHandler : Evvitor.Base.Framework.FrameworkServices.Configuration.Method.IRelatedContextEventHandler
    {
        public void OnAdded(RelatedContextBase relatedContextBase, ContextToken token, ProxyBase contextProxy,
            ProxyBase relatedProxy)
        {
            if (token == null)
                return;
            if (contextProxy == null)
                return;
            if (relatedProxy == null)
                return;

            FeedbackBehaviour feedbackBehaviour = token.Context.Behaviours.FeedbackBehaviour;

            if (contextProxy.PrimaryEntity is IItem context && context.Type == "OTX_FEEDBACK")
            {
                // Here the context is the feedback, and the related object's primary entity
                // becomes the participant source.
                feedbackBehaviour.SetParticipants(token.Context, context, relatedProxy.PrimaryEntity);
                return;
            }

            if (relatedProxy.PrimaryEntity is IItem related && related.Type == "OTX_FEEDBACK")
            {
                // Here the roles are reversed: the related object is the feedback, and the
                // context's primary entity is passed in.
                feedbackBehaviour.SetParticipants(token.Context, related, contextProxy.PrimaryEntity);
            }
        }

        public void OnRemoved(RelatedContextBase relatedContextBase, ContextToken token, ProxyBase contextProxy,
            ProxyBase relatedProxy)
        {
            if (token == null)
                return;
            if (contextProxy == null)
                return;
            if (relatedProxy == null)
                return;

            FeedbackBehaviour feedbackBehaviour = token.Context.Behaviours.FeedbackBehaviour;

            if (contextProxy.PrimaryEntity is IItem context && context.Type == "OTX_FEEDBACK")
            {
                // ClearParticipants receives only the feedback item, not the removed object.
                feedbackBehaviour.ClearParticipants(token.Context, context);
                return;
            }

            if (relatedProxy.PrimaryEntity is IItem related && related.Type == "OTX_FEEDBACK")
            {
                feedbackBehaviour.ClearParticipants(token.Context, related);
            }
        }
    }
}
