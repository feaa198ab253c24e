/*
 * Answers whether an item, or the item behind a diagram, has connected items matching configured
 * item, connection and item-shape types. The raw connections come from GetConnectedItems and pass
 * through Filter. For users in the Access or Viewer role, Filter drops version-managed items that
 * have no last version for that user and role. GetValue then reports whether anything remains.
 * Entities that are neither items nor diagrams, and diagrams without an item, yield false. A null
 * context or entity yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class HasConnectedItems : IAttributeValueProvider
    {
        private readonly HashSet<string> _connectionTypes;
        private readonly HashSet<string> _itemShapeTypes;
        private readonly HashSet<string> _itemTypes;

        /// <summary>
        /// Each setting is split into a set by SplitValueToHashSet. A missing key leaves its set
        /// null, and that null is passed on unchanged to GetConnectedItems.
        /// </summary>
        public HasConnectedItems(ProviderSetting<IAttributeValueProvider> settings)
        {
                                            if (settings != null)
            {
                _itemTypes = settings.TryGetValue("ItemType", out var itemTypes)
                    ? itemTypes.SplitValueToHashSet()
                    : null;
                _connectionTypes = settings.TryGetValue("ConnectionType", out var connectionTypes)
                    ? connectionTypes.SplitValueToHashSet()
                    : null;
                _itemShapeTypes = settings.TryGetValue("ItemShapeType", out var itemShapeTypes)
                    ? itemShapeTypes.SplitValueToHashSet()
                    : null;
            }
        }

        /// <summary>
        /// Returns an empty array for a null context, and hands back null or empty input unchanged.
        /// </summary>
        private static IEnumerable<IItem> Filter(IEnumerable<IItem> connectedItems, IContext context)
        {
                            if (context == null)
                return new IItem[] {};

            if (connectedItems?.IsNotEmpty() != true)
                return connectedItems;

            var contextService = ServiceLocator.Current.GetService<IContextService>();
            // Without a registered context service, the role defaults to Editor, which skips
            // filtering.
            var currentRole = contextService?.CurrentRole ?? Role.Editor;

            // Only the Access and Viewer roles are filtered; every other role sees all connected
            // items.
            if (!currentRole.In(Role.Access, Role.Viewer))
                return connectedItems;


            var currentUserEntity = context.Behaviours.ReleaseBehaviour.GetCurrentUser();
            // With no current user, no version lookup is possible, so the list is returned
            // unfiltered.
            if (currentUserEntity == null)
                return connectedItems;


            // Where is lazy: the release behaviour is queried only when the result is enumerated,
            // here by IsNotEmpty in GetValue.
            return connectedItems.Where(
                ci =>
                {
                    // Items outside version management are always kept.
                    if (!context.Behaviours.ReleaseBehaviour.IsUnderVersionManagement(ci))
                    {
                        return true;
                    }

                    // A version-managed item is kept only when GetLastVersionEntity, with a
                    // strategy derived from the role, finds a version for this role and user. A
                    // null result drops the item.
                    var versionEntity = context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(
                                            ci, currentRole, currentUserEntity,
                                            LastVersionStrategy.DetectFromRole);
                    return versionEntity != null;
                });
        }

        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            // value provider is(and can be read only)
            return false;
        }

        public object GetValue(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            if (context == null || entity == null)
            {
                return null;
            }

            // given entity is type of item
            if (entity is IItem item)
            {
                return Filter(
                           item.GetConnectedItems(_itemTypes, _connectionTypes, _itemShapeTypes),
                           context)
                       .IsNotEmpty();
            }

            // given entity is type of diagram
            if (entity is IDiagram diagram)
            {
                // A diagram is judged by its associated item. A diagram with no such item falls
                // through to false.
                var diagramItem = diagram.GetItemOfEntity();
                if (diagramItem != null)
                {
                    return Filter(
                               diagramItem.GetConnectedItems(_itemTypes, _connectionTypes, _itemShapeTypes),
                               context)
                           .IsNotEmpty();
                }
            }

            return false;
        }

        public bool IsEmpty(IContext context, IEntity entity, System.Globalization.CultureInfo culture, string type)
        {
                            return false;
        }

        public IEnumerable<IStorable> SetValue(
            IContext context,
            IEntity entity,
            System.Globalization.CultureInfo culture,
            string type,
            object value)
        {
                            throw new NotSupportedException();
        }

        #endregion
    }
}
