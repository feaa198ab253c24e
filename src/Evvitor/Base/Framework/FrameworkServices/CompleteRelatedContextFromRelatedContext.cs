/*
 * Fills one related context of the selected item from another. Execute searches the groups of the
 * "Detail" view's "Detail" content whose filters match the selected proxy's primary entity type,
 * and takes the first related context keyed by SourceContextName. For each entry it reads items of
 * ConnectedItemTypes connected to that entry's last version and to its element container. It keeps
 * the containers of connected items whose last version exists, is not expired and passes
 * AcceptConnectedItem. Those containers are added as new proxies to the context keyed by
 * TargetContextName in the same groups. Subclasses supply the three keys and may override
 * AcceptConnectedItem.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices
{
    public abstract class CompleteRelatedContextFromRelatedContext: IViewContentAction
    {
        internal abstract IEnumerable<string> ConnectedItemTypes { get; }
        internal abstract string SourceContextName { get; }
        internal abstract string TargetContextName { get; }

        /// <summary>
        /// Only the first selected proxy is checked. The result is false when nothing is selected
        /// or the proxy has any read-only context other than None; otherwise the data source's
        /// IsReadOnly answer decides.
        /// </summary>
        public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
        {
            ProxyBase proxy = selection.GetAllSelectedProxys().FirstOrDefault();

            if (proxy == null || proxy.ReadOnlyContext != ReadOnlyContext.None)
            {
                return false;
            }

            return !selection.FacetView.DataSource.IsReadOnly(selection.Token, proxy);
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
        {
            ProxyBase proxy = selection.GetAllSelectedProxys().FirstOrDefault();

            // FirstOrDefault below takes the first match, so the order of these groups decides
            // which source context is used when several groups match.
            SyncableLinkedList<GroupRef> references = selection.Token.Context.Views.ViewDefinitions["Detail"].ContentDefinitions["Detail"].OrderedGroups;

            RelatedContextBase sourceContexts = references
                .Where(x => x.Filters.Any(f => f.Key == proxy.PrimaryEntity.Type))
                .SelectMany(x =>
                    selection.Token.Context.Views.GroupDefinitions[x.Key].OrderedItems
                    .Where(i => (i is RelatedContextBase && i.Key == SourceContextName))
                    .OfType<RelatedContextBase>()
                ).FirstOrDefault();

            // The same detail-view token is used to read the source entries and to write into the
            // target context.
            ContextToken contextToken = ContextToken.CreateFacetViewContextToken(selection.Token, "Detail");

            IEnumerable<ProxyBase> relatedContextSources = sourceContexts?.Get(contextToken, proxy) ?? Enumerable.Empty<ProxyBase>();

            HashSet<IItem> addedItems = new HashSet<IItem>();

            ReleaseCycleBehaviourBase releaseBehaviour = selection.Token.Context.Behaviours.ReleaseBehaviour;
            foreach (ProxyBase location in relatedContextSources)
            {
                // When an entry has no last version, none of its connected items are read, even if
                // it has a container.
                IItem targetOperationalItem = releaseBehaviour.GetLastVersionEntity(location.PrimaryEntity, contextToken, LastVersionStrategy.DetectFromRole) as IItem;
                IItem operationalParent = releaseBehaviour.GetElementContainer(location.PrimaryEntity);

                // Items connected to the entry's last version come first, followed by those
                // connected to its container.
                IEnumerable<IItem> sortedConnectedItems = targetOperationalItem != null ? (
                    StorageUtility.GetConnectedItems(targetOperationalItem, ConnectedItemTypes, Enumerable.Empty<string>(), 0).Concat(
                    operationalParent != null ? StorageUtility.GetConnectedItems(operationalParent, ConnectedItemTypes, Enumerable.Empty<string>(), 0) : Enumerable.Empty<IItem>())
                ) : Enumerable.Empty<IItem>();

                foreach (IItem connectedItem in sortedConnectedItems)
                {
                    IItem connectedItemContainer = releaseBehaviour.GetElementContainer(connectedItem);
                    IItem lastConnectedItemVersion = releaseBehaviour.GetLastVersionEntity(connectedItem, selection.Token, LastVersionStrategy.DetectFromRole) as IItem;

                    // Connected items without a container are skipped. Because the container is
                    // stored, several connected items in one container give a single entry in the
                    // set.
                    if (lastConnectedItemVersion != null && connectedItemContainer != null &&
                        !releaseBehaviour.IsInStateExpired(lastConnectedItemVersion) && AcceptConnectedItem(lastConnectedItemVersion)
                        )
                    {
                        addedItems.Add(connectedItemContainer ?? connectedItem);
                    }
                }
            }

            RelatedContextBase targetContext = references.
                Where(x => x.Filters.Any(f => f.Key == proxy.PrimaryEntity.Type))
                .SelectMany(x =>
                    selection.Token.Context.Views.GroupDefinitions[x.Key].OrderedItems
                    .Where(i => i is RelatedContextBase && i.Key == TargetContextName)
                    .OfType<RelatedContextBase>()
                ).FirstOrDefault();

            foreach (IItem addedItem in addedItems)
            {
                targetContext?.Add(contextToken, proxy, ProxyBase.Create(selection.Token.Context, addedItem));
            }

            // Success is returned whether or not any items were added.
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(null, new[] { selection }));
        }

        /// <summary>
        /// The hook is called only for candidates whose last version exists, has a container and is
        /// not expired. Returning true keeps all of them; an override can filter on that last
        /// version.
        /// </summary>
        protected virtual bool AcceptConnectedItem(IItem item)
        {
            return true;
        }
    }
}
