/*
 * Removes a storage connection and first detaches the entities that name it as their connection
 * master. Slave storage entries go straight to base removal. For other connections, one
 * transaction finds every entity in the method's element categories whose connection-master
 * attribute equals the connection's origin key, and clears that link. Unless the entity, or a
 * diagram showing it, is expired or category-released, its read-only context and not-deletable
 * flag are also reset. The transaction commits only when base removal succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class StorageConnectionsDataSource : GridDataSource
    {
        public StorageConnectionsDataSource(SettingsBase settings)
            : base(settings)
        {
        }

        public override bool Remove(ContextToken token, ProxyBase proxy)
        {
            // Entries of type OTX_SLAVE_STORAGE skip the detach step entirely.
            if (proxy.PrimaryEntity.Type == "OTX_SLAVE_STORAGE")
            {
                return base.Remove(token, proxy);
            }

            var storage = token.Context.Storage;

            using (var transaction = new TransactionScope(storage))
            {
                // The origin key is the value matched against each entity's connection-master
                // attribute.
                var storageKey = proxy.OriginKey;
                var method = token.Context.Method;

                // The category keys come from nine element type groups of the method, so diagrams,
                // dynamic attribute items, files, fonts, items, lanes, shapes, user groups and
                // users are all searched.
                var categories = method.DiagramTypes.Select(t => t.Key)
                    .Concat(method.DynamicAttributeItemTypes.Select(t => t.Key))
                    .Concat(method.FileTypes.Select(t => t.Key))
                    .Concat(method.FontTypes.Select(t => t.Key))
                    .Concat(method.ItemTypes.Select(t => t.Key))
                    .Concat(method.LaneTypes.Select(t => t.Key))
                    .Concat(method.ShapeTypes.Select(t => t.Key))
                    .Concat(method.UserGroupTypes.Select(t => t.Key))
                    .Concat(method.UserTypes.Select(t => t.Key));

                // The results go into a HashSet, so each entity is processed once even if the
                // query returns it twice.
                var connectedEntities = new HashSet<IEntity>(storage.FindEntities(
                    StorageUtility.YieldThis(new OrderByAttribute("application/x-attribute.connection-master-entity", true, AttributeDataType.SingleLineText, true)),
                    -1,
                    Enumerable.Empty<Type>(),
                    categories,
                    new ViewAttributeFilter("application/x-attribute.connection-master-entity", storageKey, ViewAttributeFilter.ViewAttributeFilterOperator.Equals),
                    CultureInfo.InvariantCulture,
                    null,
                    null,
                    null,
                    LastVersionStrategy.DetectFromRole,
                    PermissionType.None));
                // May be null; then no entity counts as being in a new cycle, and every entity
                // found is fully unlocked.
                var rcbb = token?.Context?.Behaviours?.ReleaseBehaviour;

                foreach (var connectedEntity in connectedEntities)
                {
                    var isInNewCycle = false;

                    var type = rcbb?.GetReleaseCycleElementType(connectedEntity);

                    if (type != null)
                    {
                        // An entity that has its own release cycle element type is judged by its
                        // own state.
                        isInNewCycle = rcbb.IsInStateExpired(connectedEntity) || rcbb.IsInStateCategoryReleased(connectedEntity);
                    }
                    else if (connectedEntity is IItem connectedItem)
                    {
                        // Other items are judged by the diagrams that show them: one diagram with
                        // a release cycle type that is expired or category-released is enough.
                        var shapes = connectedItem.GetShapes();

                        isInNewCycle = shapes.Any(s =>
                        {
                            type = rcbb?.GetReleaseCycleElementType(s.Diagram);
                            return type != null && (rcbb.IsInStateExpired(s.Diagram) || rcbb.IsInStateCategoryReleased(s.Diagram));
                        });
                    }

                    // The master link is cleared for every entity, whatever its cycle state.
                    connectedEntity.SetAttributeValue("application/x-attribute.connection-master-entity", (Func<CultureInfo, object>)null);

                    if (!isInNewCycle)
                    {
                        // Only entities outside a new cycle have their read-only and not-deletable
                        // locks lifted; the others stay locked.
                        connectedEntity.SetAttributeValue("application/x-attribute.readonly-context", ReadOnlyContext.None);
                        connectedEntity.SetAttributeValue("application/x-attribute.is-not-deletable", false);
                    }
                }

                // The transaction is committed only when base removal succeeds, so the entities
                // stay attached to a connection that remains.
                var success = base.Remove(token, proxy);
                if (success)
                {
                    transaction.Commit();
                }

                return success;
            }
        }
    }
}
