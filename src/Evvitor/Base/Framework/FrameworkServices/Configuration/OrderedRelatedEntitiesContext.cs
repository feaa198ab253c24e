/*
 * Lets a user move a related entity up or down within a context proxy's stored list of origin
 * keys, and also provides a context that searches candidates on the diagram defining a shape.
 * CanMoveUp and CanMoveDown find the related entity's position through GetIndex. OnMoveUp and
 * OnMoveDown run the same check before PerformMove rebuilds the list and writes it back through
 * SetOriginKeys. Because the order lives in that key list, the proxy comparer calls every pair
 * equal and adds no order of its own.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    public class OrderedRelatedEntitiesContext : RelatedEntitiesContext, IOrderedRelatedEntitiesContext
    {
        public bool CanMoveDown(ProxyBase contextProxy, ProxyBase relatedProxy, out string relatedOriginKey)
        {
            int index = this.GetIndex(contextProxy, relatedProxy, out relatedOriginKey, out var originKeys);
            if (index == -1)
            {
                return false;
            }

            // The move is allowed only when the key is found and is not last: with keys [a, b, c],
            // b has index 1 < 2 and may move, while c has index 2 and may not.
            return index < originKeys.Count - 1;
        }

        public bool CanMoveUp(ProxyBase contextProxy, ProxyBase relatedProxy, out string relatedOriginKey)
        {
            int index = this.GetIndex(contextProxy, relatedProxy, out relatedOriginKey, out var originKeys);
            if (index == -1)
            {
                return false;
            }

            // The first key, at index 0, cannot move up, and neither can a key that was not found
            // (-1).
            return index > 0;
        }

        public override IComparer<ProxyBase> CreateRelatedProxyComparer(ContextToken token, ProxyBase contextProxy)
        {
            // Every pair compares as 0, so sorting with this comparer ranks no proxy above
            // another.
            return Comparer<ProxyBase>.Create((ProxyBase p1, ProxyBase p2) => 0);
        }

        public OperationResult OnMoveDown(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (!CanMoveDown(contextProxy, relatedProxy, out var relatedOriginKey))
            {
                // A move that is not allowed returns an error result and leaves the key list
                // untouched.
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            return PerformMove(contextProxy, relatedOriginKey, MoveAction.Down);
        }

        public OperationResult OnMoveUp(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (!CanMoveUp(contextProxy, relatedProxy, out var relatedOriginKey))
            {
                return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
            }

            return PerformMove(contextProxy, relatedOriginKey, MoveAction.Up);
        }

        /// <summary>
        /// Returns -1 if either proxy is null, if the related proxy has no origin key, or if the
        /// context holds fewer than two keys, because a single key has nowhere to move. Otherwise
        /// it returns the IndexOf result, which is also -1 when the key is absent. On an early
        /// return, originKeys is an empty list and relatedOriginKey stays null unless the key was
        /// already found.
        /// </summary>
        private int GetIndex(ProxyBase contextProxy, ProxyBase relatedProxy, out string relatedOriginKey, out List<string> originKeys)
        {
            relatedOriginKey = null;
            originKeys = Enumerable.Empty<string>().ToList<string>();
            if (contextProxy == null)
            {
                return -1;
            }

            if (relatedProxy == null)
            {
                return -1;
            }

            string originKey = GetRelatedProxyOriginKey(relatedProxy);
            if (string.IsNullOrEmpty(originKey))
            {
                return -1;
            }

            relatedOriginKey = originKey;
            originKeys = this.GetOriginKeys(contextProxy).ToList<string>();
            if (originKeys.IsEmpty() || originKeys.One())
            {
                return -1;
            }

            return originKeys.IndexOf(originKey);
        }

        private string GetRelatedProxyOriginKey(ProxyBase relatedProxy)
        {
            // For an entity not under version management, the proxy Id is the key. Otherwise the
            // release behaviour supplies the element container origin key, which is the value
            // stored in the list.
            if (!relatedProxy.Context.Behaviours.ReleaseBehaviour.IsUnderVersionManagement(relatedProxy.PrimaryEntity))
            {
                return relatedProxy.Id;
            }

            return relatedProxy.Context.Behaviours.ReleaseBehaviour.GetElementContainerOriginKey(relatedProxy.PrimaryEntity);
        }

        /// <summary>
        /// Callers first check the move with CanMoveUp or CanMoveDown, which keeps index ± 1 within
        /// the list.
        /// </summary>
        private OperationResult PerformMove(ProxyBase contextProxy, string relatedProxyOriginKey, MoveAction moveAction)
        {
            // The list is read again here. The key is removed and then reinserted one step away.
            // With [a, b, c], moving b down removes index 1 to give [a, c], then inserts at index
            // 2 to give [a, c, b]. Moving b up inserts at index 0 to give [b, a, c].
            ArrayList originKeys = this.GetOriginKeys(contextProxy).ToArrayList();
            int index = originKeys.IndexOf(relatedProxyOriginKey);
            originKeys.RemoveAt(index);
            switch (moveAction)
            {
                case MoveAction.Up:
                    index--;
                    break;
                case MoveAction.Down:
                    index++;
                    break;
            }

            originKeys.Insert(index, relatedProxyOriginKey);
            this.SetOriginKeys(contextProxy, CommonUtility.AsEnumerable<string>(originKeys));
            return new OperationResult(OperationResultType.Success);
        }
    }

    /// <summary>
    /// Searches related-entity candidates in the diagram that holds the context proxy's defining
    /// shape, not in the proxy itself.
    /// </summary>
    public class DiagramOfShapeRelatedEntitiesContext : RelatedEntitiesContext
    {
        /// <summary>
        /// Returns null if the proxy, its defining shape or that shape's diagram is missing.
        /// Otherwise it returns the proxy for that diagram.
        /// </summary>
        internal ProxyBase GetContextProxy(ProxyBase proxy)
        {            
            if (proxy == null)
            {
                return null;
            }

            if (proxy.DefiningShape == null)
            {
                return null;
            }
            
            if (proxy.DefiningShape.Diagram == null)
            {
                return null;
            }

            return ProxyBase.GetOrCreate(proxy.Context, proxy.DefiningShape.Diagram);
        }

        protected override IEnumerable<ProxyBase> GetCandidatesInternal(ContextToken token, ProxyBase contextProxy, Paging paging, IEnumerable<string> types, string filterText)
        {
            // Candidates come from the released version or the last version in process. When
            // GetContextProxy finds no diagram, null is passed on as the context.
            return token.FacetView.DataSource.FindProxies(token, GetContextProxy(contextProxy), types, paging, filterText, Framework.Storage.LastVersionStrategy.ReleasedOrLastInProcess);
        }
    }
}
