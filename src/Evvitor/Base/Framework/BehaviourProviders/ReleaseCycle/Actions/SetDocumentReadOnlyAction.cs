/*
 * Marks a document's content and everything it contains as protected, or lifts that protection,
 * during a release-cycle transition. The constructor reads the Mode setting once. Execute loads
 * the content item linked through ATX_DOCUMENT_CONTENT and starts the recursive SetReadOnly walk,
 * which writes the three protection attributes on each item it reaches through
 * CTX_CONTAINS_CONTENT connections.
 */
using System.Collections.Generic;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Actions
{
    /// <summary>
    /// Recursively Sets a Document and all referenced content readonlyattributes.
    /// <para>
    /// Use "Mode"="set" to set the Readonly attributes and "remove" to reset
    /// </para>
    /// </summary>
    internal class SetDocumentReadOnlyAction : WorkflowActionBase
    {
        private const string CONNECTION_TYPE = "CTX_CONTAINS_CONTENT";
        private readonly bool _setState;

        public SetDocumentReadOnlyAction(WorkflowActionSettings settings)
        {
            // Mode is compared in lower case, so "Remove" also clears protection. A missing or
            // unrecognised mode falls back to setting it.
            switch (settings.TryGetValue("Mode", out var mode) ? mode.Value.ToLower() : "set")
            {
                case "set":
                    _setState = true;
                    break;
                case "remove":
                    _setState = false;
                    break;
                default:
                    _setState = true;
                    break;
            }
        }

        public override bool Execute(IContext context, IEntity entity, IEntity parentEntity, IUser user, ReleaseCycleTransition transition)
        {
            var originKey = RelatedEntitiesContext.GetOriginKey(entity, "ATX_DOCUMENT_CONTENT");
            var primaryContentEntity = context.Storage.LoadByOriginKey<IItem>(originKey);
            // A document with no loadable content is not an error; the action still reports
            // success.
            if (primaryContentEntity == null)
            {
                return true;
            }

            SetReadOnly(primaryContentEntity);

            return true;
        }

        /// <summary>
        /// Sets or clears all three protection attributes on this item, then recurses into every
        /// connected content item; items already visited are skipped so cycles end.
        /// </summary>
        private void SetReadOnly(IItem contentEntity)
        {
            SetReadOnly(contentEntity, new HashSet<IItem>());
        }

        /// <summary>
        /// One visited set is shared across the whole walk, so an item reached by two paths is
        /// written only once.
        /// </summary>
        private void SetReadOnly(IItem contentEntity, HashSet<IItem> visited)
        {
            if (!visited.Add(contentEntity))
            {
                return;
            }

            contentEntity.SetAttributeValue("application/x-attribute.is-not-deletable", _setState);
            // In remove mode, both context attributes are reset to None and is-not-deletable is
            // set to false.
            contentEntity.SetAttributeValue("application/x-attribute.readonly-context", _setState ? ReadOnlyContext.All : ReadOnlyContext.None);
            contentEntity.SetAttributeValue("application/x-attribute.readonly-collection-context", _setState ? ReadOnlyCollectionContext.All : ReadOnlyCollectionContext.None);

            var linkedItems = contentEntity.GetConnectedTargetItems(connectionItemType: CONNECTION_TYPE);
            foreach (var item in linkedItems)
            {
                SetReadOnly(item, visited);
            }
        }
    }
}
