using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using static Evvitor.Base.Framework.FrameworkServices.BusinessObjects.RelatedContext;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Context of all version entities for a primary entity, which are released or have expired.
    /// Based on ANY primary entity.
    /// Can be used by several Facets and Actions. 
    /// </summary>
    public class ReleaseHistoryContext : RelatedContextBase
    {
        ///<inheritdoc/>
        public override bool CanAddNew => false;

        ///<inheritdoc/>
        public override string GetRelatedIcon(ContextToken token, ProxyBase proxy)
        {
            return "fa fa-history";
        }

        ///<inheritdoc/>
        public override FacetViewSelection GetSelection(ContextToken token, ProxyBase proxy, EntityAdapter parentEntityAdapter, EntityAdapter entityAdapter)
        {
            // The base selection is only used when the entity adapter points at the token's own
            // facet and view; otherwise facet and view are looked up by name below.
            FacetViewSelection selection = base.GetSelection(token, proxy, parentEntityAdapter, entityAdapter);

            Facet facet = null;
            FacetView view = null;
            //default option: no auto detect.
            //affected use cases: facettypes BusinessLinks , FoundIn, VariantFinder, RelatedMasters 
            //this here means that not all information (eg. Top Menu - notifications, Left menu links) related to a link are detected
            string originKeyOfRepresentedElement = proxy.PrimaryEntity.OriginKey;
            string representedElementWithoutAutoDetectOriginKey = null;

            // CARE: since this Context can not be used by the parent Action (only for ActionResult), changes here can also affect the actions / dialog!
            Evvitor.Base.Framework.Services.ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            // Without a release behaviour there is no version history, so no view is selected at
            // all.
            if (releaseBehaviour == null)
                return null;
            //determine the used FacetType and View
            if (entityAdapter.FacetName != token.Facet.Type.Name || entityAdapter.FacetViewKey != token.FacetView.Key)
            {
                // An unknown facet name leaves facet and view null; the expired branch below
                // then skips the expired view.
                token.Context.Rules.Facets.TryGetValue(entityAdapter.FacetName, out facet);
                view = facet?.Type.OrderedFacetViews.FirstOrDefault(v => v.Key.Equals(entityAdapter.FacetViewKey));
            }
            else //beware: does not work with custom Facets
            {
                facet = selection.Facet;
                view = selection.FacetView;
            }

            //change view and target entity based on the releasestate
            if (releaseBehaviour.IsInStateExpired(proxy.PrimaryEntity))
            {
                // Only the last version visible to a viewer counts, so a user may see an older
                // release than the newest one stored.
                IEntity lastReleased = releaseBehaviour.GetLastVersionEntity(proxy.PrimaryEntity, Role.Viewer, token.User, Framework.Storage.LastVersionStrategy.DetectFromRole, false);
                // With no released version to fall back to, the expired entity keeps its own view
                // and origin key.
                if (lastReleased != null)
                {
                    //mark as expired only for the primary entity (state not for last released entity):
                    if (facet != null && !string.IsNullOrWhiteSpace(facet.Type.ExpiredViewName) &&
                       proxy.PrimaryEntity.Equals(lastReleased))
                    {
                        // The expired view must be a CombinedFacetView with the configured key; if
                        // none matches, the view chosen above is kept.
                        var expiredView = facet.Type.OrderedFacetViews.FirstOrDefault(
                            fv => fv is CombinedFacetView && fv.Key?.Equals(facet.Type.ExpiredViewName) == true);
                        if (expiredView != null)
                            view = expiredView;
                    }
                    else if (!proxy.PrimaryEntity.Equals(lastReleased))
                    {
                        //switch entity and remember to no rely on autodetecting
                        originKeyOfRepresentedElement = lastReleased.OriginKey;
                        // The expired entity is still recorded so the selection can represent it
                        // without auto-detecting from the shown last released version.
                        representedElementWithoutAutoDetectOriginKey = proxy.PrimaryEntity.OriginKey;
                    }
                }
            }

            // A new token is built so the chosen facet and view replace those of the incoming
            // token while role, user and cancellation stay the same.
            return new FacetViewSelection(
                new ContextToken(proxy.Context, token.Role, token.User, facet, view, token.CancellationToken),
                originKeyOfRepresentedElement);
        }

        ///<inheritdoc/>
        public override bool IsEmpty(ContextToken token, ProxyBase contextProxy)
        {
            // Emptiness runs the full version query, so it costs as much as listing the history.
            return !Get(token, contextProxy).IsNotEmpty();
        }

        /// <inheritdoc/>
        protected override IEnumerable<ProxyBase> GetInternal(ContextToken token, ProxyBase contextProxy)
        {
            // Null input yields an empty history instead of throwing, which IsEmpty relies on.
            if (token == null) return Enumerable.Empty<ProxyBase>();
            if (contextProxy == null) return Enumerable.Empty<ProxyBase>();

            //get all version entities for this primary entity (except the proxy of the currently active entity, which is attached afterwards)
            Evvitor.Base.Framework.Services.ReleaseCycleBehaviourBase releaseBehaviour = token.Context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null) return Enumerable.Empty<ProxyBase>();

            var versionEntities = Enumerable.Empty<IEntity>();
            // Access and viewer roles look in the proxy's own variant first and fall back to the
            // master variant when that yields nothing.
            if (token.Role.In(Role.Access, Role.Viewer))
            {
                versionEntities = releaseBehaviour.GetVersionEntities(contextProxy.PrimaryEntity, token.Role, token.User,
                    contextProxy.Variant, false);
                if (!versionEntities.IsNotEmpty())
                {
                    versionEntities = releaseBehaviour.GetVersionEntities(contextProxy.PrimaryEntity, token.Role, token.User,
                        VariantMetaData.GetMaster(token.Context.Storage), false);
                }
            }
            else
            {
                // Other roles query without a variant restriction.
                versionEntities = releaseBehaviour.GetVersionEntities(contextProxy.PrimaryEntity, token.Role, token.User, 
                    variant: null, releasedEntitiesOnly: false);
            }

            // A HashSet keeps the current proxy from appearing twice when it is already among the
            // version entities; this relies on ProxyBase equality.
            var entityProxys = new HashSet<ProxyBase>(
                versionEntities
                    .Where(e => releaseBehaviour.GetVersion(e).Minor == 0) //exclude drafts
                    .Select(d => ProxyBase.Get(contextProxy.Context, d)));

            //attach the current entity to keep the context in case it has been released / expired (otherwise there would be no context) 
            ReleaseCycleElementType releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(contextProxy.PrimaryEntity);
            if (releaseCycleElementType != null && 
                releaseCycleElementType.IsVersionEntity(contextProxy.PrimaryEntity))
            {
                // The current entity is added even if the role-based query missed it, so a
                // released or expired item always has itself in its history.
                entityProxys.Add(contextProxy);
            }

            // The final filter also applies to the added current entity, so a current draft or
            // in-work entity is still excluded.
            return entityProxys.Where(p => releaseBehaviour.IsInStateCategoryReleased(p.PrimaryEntity) ||
                                           releaseBehaviour.IsInStateExpired(p.PrimaryEntity));
        }

        ///<inheritdoc/>
        protected override bool IsReadOnlyInternal(ContextToken token, ProxyBase contextProxy)
        {
            // History entries are never editable in this context.
            return true;
        }
    }
}
