using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Services;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Represents the connected items context related to business entities.
    /// </summary>
    public class RelatedEntitiesSynchronizingConnectedItemsContext : ConnectedItemsContext
    {
        #region Properties

        /// <summary>
        /// Relation attribute.
        /// </summary>
        [XmlAttribute("RelationAttribute")]
        public string RelationAttribute { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Does the actual job of adding a relation, meant to be overridden.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <param name="relatedProxy">The related proxy.</param>
        /// <returns>The <see cref="OperationResult"/>.</returns>
        protected override OperationResult OnAdd(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (contextProxy == null || relatedProxy == null)
            {
                return new OperationResult(OperationResultType.Error);
            }

            // The attribute is only updated after the base connection succeeds, so a failed add
            // leaves the stored keys unchanged.
            var result = base.OnAdd(token, contextProxy, relatedProxy);

            if (result.Type != OperationResultType.Success)
            {
                return result;
            }

            var releaseCycleDefinition = token.Context.Behaviours?.ReleaseBehaviour.GetReleaseCycleElementType(relatedProxy.PrimaryEntityType.Name);
            // When the user cannot write the related type and it takes part in a release cycle,
            // the key is taken from its container or latest version instead.
            if (!CheckFilterAccessMode(relatedProxy.PrimaryEntityType.Name, FilterAccessMode.Write, token.User) && releaseCycleDefinition != null)
            {
                var releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                var relatedEntitySource = !releaseCycleBehaviour.IsElementContainer(relatedProxy.PrimaryEntity)
                    ? releaseCycleBehaviour.GetElementContainer(relatedProxy.PrimaryEntity)
                    : releaseCycleBehaviour.GetLastVersionEntity(relatedProxy.PrimaryEntity, token, LastVersionStrategy.DetectFromRole);
                // Also fails when no writable source entity is found, since a null type is checked
                // too.
                if (!CheckFilterAccessMode(relatedEntitySource?.Type, FilterAccessMode.Write, token.User))
                {
                    return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }

                relatedProxy = ProxyBase.Get(token.Context, relatedEntitySource);
            }
            // Union keeps the key list free of duplicates when the same item is added twice.
            SetOriginKeys(contextProxy, GetOriginKeys(contextProxy).Union(relatedProxy.OriginKey.YieldThis()));

            return new OperationResult(OperationResultType.Success);
        }

        /// <summary>
        /// Creates a new instance, creates a relation.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="proxy">The source proxy.</param>
        /// <param name="trimmedTitle">The trimmed title of the related instance.</param>
        /// <param name="relationName">The relation name to use.</param>
        /// <param name="relatedProxy">The added relation.</param>
        /// <returns>
        /// The <see cref="OperationResult"/>.
        /// </returns>
        protected override OperationResult OnAddNew(ContextToken token, ProxyBase proxy, string trimmedTitle, string relationName, out ProxyBase relatedProxy)
        {
            // The base creates the new item first; the origin keys are only updated once creation
            // succeeded.
            var result = base.OnAddNew(token, proxy, trimmedTitle, relationName, out relatedProxy);
            if (result.Type != OperationResultType.Success)
            {
                return result;
            }

            if (proxy == null || relatedProxy == null)
            {
                return new OperationResult(OperationResultType.Error);
            }
            var releaseCycleDefinition = token.Context.Behaviours?.ReleaseBehaviour.GetReleaseCycleElementType(relatedProxy.PrimaryEntityType.Name);
            if (!CheckFilterAccessMode(relatedProxy.PrimaryEntityType.Name, FilterAccessMode.Write, token.User) && releaseCycleDefinition != null)
            {
                var releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                var relatedEntitySource = !releaseCycleBehaviour.IsElementContainer(relatedProxy.PrimaryEntity)
                    ? releaseCycleBehaviour.GetElementContainer(relatedProxy.PrimaryEntity)
                    : releaseCycleBehaviour.GetLastVersionEntity(relatedProxy.PrimaryEntity, token, LastVersionStrategy.DetectFromRole);
                if (!CheckFilterAccessMode(relatedEntitySource?.Type, FilterAccessMode.Write, token.User))
                {
                    return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }

                relatedProxy = ProxyBase.Get(token.Context, relatedEntitySource);
            }

            // The key stored is the one from the release-cycle source when it replaced the new
            // item.
            SetOriginKeys(proxy, GetOriginKeys(proxy).Union(relatedProxy.OriginKey.YieldThis()));

            return new OperationResult(OperationResultType.Success);
        }

        /// <summary>
        /// Removes the relation between the context item and the related proxy.
        /// </summary>
        /// <param name="token">The context token.</param>
        /// <param name="contextProxy">The proxy for the dimension or container item serving as our source.</param>
        /// <param name="relatedProxy">The related proxy, whose relation to the source we want to remove.</param>
        /// <returns>The <see cref="OperationResult" />.</returns>
        protected override OperationResult OnRemove(ContextToken token, ProxyBase contextProxy, ProxyBase relatedProxy)
        {
            if (contextProxy == null || relatedProxy == null)
            {
                return new OperationResult(OperationResultType.Error);
            }

            // The connection is removed by the base before the attribute, so if the later checks
            // fail the connection is gone but the key remains.
            var result = base.OnRemove(token, contextProxy, relatedProxy);

            if (result.Type != OperationResultType.Success)
            {
                return result;
            }
				
            var releaseCycleDefinition = token.Context.Behaviours?.ReleaseBehaviour.GetReleaseCycleElementType(relatedProxy.PrimaryEntityType.Name);
            if (!CheckFilterAccessMode(relatedProxy.PrimaryEntityType.Name, FilterAccessMode.Write, token.User) && releaseCycleDefinition != null)
            {
                var releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;
                var relatedEntitySource = !releaseCycleBehaviour.IsElementContainer(relatedProxy.PrimaryEntity)
                    ? releaseCycleBehaviour.GetElementContainer(relatedProxy.PrimaryEntity)
                    : releaseCycleBehaviour.GetLastVersionEntity(relatedProxy.PrimaryEntity, token, LastVersionStrategy.DetectFromRole);
                if (!CheckFilterAccessMode(relatedEntitySource?.Type, FilterAccessMode.Write, token.User))
                {
                    return new OperationResult(OperationResultType.Error, Resources.OpResult_InvalidOperation);
                }

                relatedProxy = ProxyBase.Get(token.Context, relatedEntitySource);
            }
            
            // Removes the entity's origin key; a key not in the list leaves it unchanged.
            SetOriginKeys(contextProxy, GetOriginKeys(contextProxy).Except(relatedProxy.PrimaryEntity.OriginKey.YieldThis()));
            return new OperationResult(OperationResultType.Success);
        }

        /// <summary>
        /// Gets set of origin keys.
        /// </summary>
        /// <param name="contextProxy">The source proxy.</param>
        /// <returns>The set of origin keys.</returns>
        private IEnumerable<string> GetOriginKeys(ProxyBase contextProxy)
        {
            // Origin keys are read even when RelationAttribute is empty; only writing is skipped.
            return RelatedEntitiesContext.GetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute);
        }

        /// <summary>
        /// Sets the set of origin keys.
        /// </summary>
        /// <param name="contextProxy">The source proxy.</param>
        /// <param name="keys">The origin keys.</param>
        private void SetOriginKeys(ProxyBase contextProxy, IEnumerable<string> keys)
        {
            // Without a configured RelationAttribute the context acts like a plain connected items
            // context and stores no keys.
            if ( string.IsNullOrEmpty(RelationAttribute) )
            {
                return;
            }
            RelatedEntitiesContext.SetOriginKeys(contextProxy.PrimaryEntity, RelationAttribute, keys);
        }

        #endregion
    }
}
