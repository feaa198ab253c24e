/*
 * Builds a permanent link for the entity referenced by a perma-link item and stores the link's URL
 * back on that item. The item carries a link type plus context, version and selection keys as
 * attributes. CanExecuteInternal checks these against the release behaviour,
 * BuildPermaLinkProperties combines them with route data into PermaLinkProperties, and Execute
 * gets or creates the matching PermaLink and writes its URL as a LinksValue. CanExecute clears
 * that stored value each time it runs, so a link is present only after Execute has run since the
 * last check.
 */
using Newtonsoft.Json.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Web;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices { 
    /// <summary>This is used as a Action detail macro when creating facet (and maybe other) permanent links internally. </summary>
    public class PermaLinkCreateLinkAction : IViewContentAction { 
        /// <summary>This is used to create a PermaLink to a context element or facet(s). </summary>
        public const string LinkToContainer = "AVTX_LINK_TO_CONTAINER";
        /// <summary>This is used to create a PermaLink to a selection element or facet(s). </summary>
        public const string LinkToSelection = "AVTX_LINK_TO_SELECTION";
        /// <summary>This is used to create a PermaLink to a version element or facet(s). </summary>
        public const string LinkToVersion = "AVTX_LINK_TO_VERSION";

        /// <summary>
        /// Returns null when context, route data or release behaviour is missing, or when the link
        /// type does not fit the entity. With a null contextEntity the switch is skipped, so all
        /// keys stay null and LinkToLatestVersion stays false. Route values left null default to
        /// area BasePlugin, controller Facet and action Index.
        /// </summary>
        public static PermaLinkProperties BuildPermaLinkProperties(IContext context, RouteInformation routeData, IEntity contextEntity, string originalVersionKey, string originalSelectionKey, string linkTypeAttributeValue = LinkToContainer) { 
            if (context == null || routeData == null) {
                return null;
            }
            ReleaseCycleBehaviourBase releaseBehaviour = context.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null) { 
                return null;
            }
            String contextKey = null;
            String versionKey = null;
            String selectionKey = null;
            Boolean linkToLatestVersion = false;
            String actionId = routeData.Action;
            String controllerId = routeData.Controller;
            String areaId = routeData.Area;
            String roleId = routeData.Data;

            if (contextEntity != null) { 
                switch (linkTypeAttributeValue) {
                    case LinkToContainer:
                        // A version entity under version management is replaced by its container's
                        // key, which is null if no container is returned; any other entity keeps
                        // its own origin key.
                        contextKey = releaseBehaviour.IsUnderVersionManagement(contextEntity) && releaseBehaviour.IsVersionEntity(contextEntity) ? releaseBehaviour.GetElementContainer(contextEntity)?.OriginKey : contextEntity.OriginKey;
                        linkToLatestVersion = true;
                        break;
                    case LinkToVersion:
                        Boolean isContainer = releaseBehaviour.IsElementContainer(contextEntity);
                        Boolean isUnderVersionManagement = releaseBehaviour.IsUnderVersionManagement(contextEntity);
                        Boolean isVersion = releaseBehaviour.IsVersionEntity(contextEntity);
                        // A container or an unversioned entity links to itself at the latest
                        // version. A version entity links to its container, or to itself when none
                        // is returned, and pins versionKey to the stored key or else its own key.
                        // Any other entity yields null.
                        if (isContainer || !isUnderVersionManagement) { 
                            contextKey = contextEntity.OriginKey;
                            linkToLatestVersion = true;
                        } else if (isVersion) { 
                            contextKey = releaseBehaviour.GetElementContainer(contextEntity)?.OriginKey ?? contextEntity.OriginKey;
                            versionKey = (originalVersionKey ?? contextEntity.OriginKey);
                        } else { 
                            return null;
                        }
                        break;
                    case LinkToSelection:
                        // A selection link needs a non-blank selection key and never sets
                        // LinkToLatestVersion; a version key is added only for version entities
                        // under version management.
                        String sel = originalSelectionKey;
                        if (!String.IsNullOrWhiteSpace(sel)) {
                            contextKey = contextEntity.OriginKey;
                            if (releaseBehaviour.IsUnderVersionManagement(contextEntity) && releaseBehaviour.IsVersionEntity(contextEntity)) {
                                versionKey = (originalVersionKey ?? contextEntity.OriginKey);
                            }
                            selectionKey = sel;
                        } else { 
                            return null;
                        }
                        break;
                    // Any other link type, including null, produces no properties.
                    default:
                        return null;
                }
            }
 
            return new PermaLinkProperties {
                RoleId = roleId,
                AreaId = areaId ?? "BasePlugin",
                ControllerId = controllerId ?? "Facet",
                ActionId = actionId ?? "Index",
                FacetTypeName = routeData.Id ?? ProxyBase.Get(context, contextEntity, null).FacetType.Name,
                ContextKey = contextKey,
                VersionKey = versionKey,
                SelectionKey = selectionKey,
                LinkToLatestVersion = linkToLatestVersion
            };
        }

        // CanExecute helper
        private static Boolean CanExecuteInternal(ProxyBase proxy, IContext context, out String typeFeedback) {
            // Every failure returns false without feedback except the version and selection rules
            // below, so typeFeedback only ever explains those two cases.
            typeFeedback = null;
            if (proxy == null) {
                return false;
            }

            if (proxy.PrimaryEntity.Type != PermaLink.ItemType) {
                return false;
            }

            IEntity contextEntity = GetContextEntity(proxy);

            if (contextEntity == null) {
                return false;
            }

            ReleaseCycleBehaviourBase releaseBehaviour = context?.Behaviours.ReleaseBehaviour;
            if (releaseBehaviour == null) {
                return false;
            }
            // The link-type attribute type is resolved from the method held in application-layer
            // storage; the item's value for it selects the rule below.
            IAttributeType linkTypeAttributeType = context?.Storage.GetFromApplicationLayerStorage(als => als.Context.Method).GetAttributeType(PermaLink.LinkTypeAttributeType);
            if (linkTypeAttributeType == null) {
                return false;
            }
            String linkType = proxy.GetAttributeValue(linkTypeAttributeType) as String;

            switch (linkType) {
                case LinkToContainer:
                    return true;

                case LinkToVersion:
                    {

                        Boolean isContainer = releaseBehaviour.IsElementContainer(contextEntity);
                        Boolean isUnderVersionManagement = releaseBehaviour.IsUnderVersionManagement(contextEntity);
                        Boolean isVersion = releaseBehaviour.IsVersionEntity(contextEntity);
                        // A non-container passes only as a version entity under version
                        // management; e.g. an unversioned entity that is not a container fails and
                        // gets the not-versioned message.
                        bool result = isContainer || (isUnderVersionManagement && isVersion);

                        if (!result) {
                            typeFeedback = Resources.CannotLinkToVersionElementNotVersioned;
                        }

                        return result;
                    }
                case LinkToSelection: {
                        String selKey = GetSelectionKey(proxy);
                        Boolean result = !String.IsNullOrWhiteSpace(selKey);

                        if (!result) { 
                            typeFeedback = Resources.CannotLinkToSelectionNothingSelected;
                        }
                        return result;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Yields null for a null proxy or a blank key, otherwise whatever LoadByOriginKey returns
        /// for the stored context key.
        /// </summary>
        private static IEntity GetContextEntity(ProxyBase proxy) {
            if (proxy == null) {
                return null;
            }
            String contextKey = GetContextKey(proxy);

            if (String.IsNullOrWhiteSpace(contextKey)) {
                return null;
            }

            return proxy.Context.Storage.LoadByOriginKey<IEntity>(contextKey);
        }

        private static String GetContextKey(ProxyBase proxy) {
            String contextKey = proxy.GetAttributeValue("application/x-attribute.base-context-key", System.Globalization.CultureInfo.InvariantCulture) as String;

            // The literal text "null" counts as no key, as it does for the selection and version
            // keys below; all three are read with the invariant culture.
            return contextKey != "null" ? contextKey : null;
        }

        private static String GetSelectionKey(ProxyBase proxy) {
            String selectionKey = proxy.GetAttributeValue("application/x-attribute.base-selection-key", System.Globalization.CultureInfo.InvariantCulture) as String;

            return selectionKey != "null" ? selectionKey : null;
        }

        private static String GetVersionKey(ProxyBase proxy) {
            String versionKey = proxy.GetAttributeValue("application/x-attribute.base-version-key", System.Globalization.CultureInfo.InvariantCulture) as String;

            return versionKey != "null" ? versionKey : null;
        }

        #region IViewContentAction Members
        /// <summary>Tests if this action can be executed. </summary>
        /// <param name="selection">The selection.</param>
        public OperationDataResult<Boolean> CanExecute(FacetViewSelection selection) { 
            // The proxy comes from the selection's context key. Clearing its link value before the
            // check means an earlier URL does not outlive a new evaluation.
            ProxyBase proxy = selection.Token.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
            proxy?.SetAttributeValue(PermaLink.LinkValueAttributeType, null);

            // Feedback is discarded here; only GetLinkTypeFeedbackValue exposes it.
            return CanExecuteInternal(proxy, selection.Token.Context, out _);
        }

        public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult) {
            ProxyBase proxy = selection.Token.FacetView.DataSource.GetProxy(selection.Token, selection.ContextKey);
            if (proxy == null) {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }

            // Execute repeats the item-type, context-entity and link-type checks. The per-type
            // rules are applied again by BuildPermaLinkProperties, which returns null when they
            // fail.
            if (proxy.PrimaryEntity.Type != PermaLink.ItemType) {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }
            IEntity entity = GetContextEntity(proxy);
            if (entity == null) {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }
            IAttributeType linkTypeAttributeType = selection.Token.Context.Storage.GetFromApplicationLayerStorage(als => als.Context.Method).GetAttributeType(PermaLink.LinkTypeAttributeType);
            if (linkTypeAttributeType == null) {
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }
            String linkType = proxy.GetAttributeValue(linkTypeAttributeType) as String;

            PermaLinkProperties permaLinkProperties = BuildPermaLinkProperties(
                context: selection.Token.Context, 
                routeData: selection.RouteData, 
                contextEntity: entity, 
                originalVersionKey: GetVersionKey(proxy), 
                originalSelectionKey: GetSelectionKey(proxy), 
                linkTypeAttributeValue: linkType
            );

            if (permaLinkProperties == null) { 
                return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
            }

            // The URL of the found or created link becomes a single link titled with the
            // perma-link title resource, and it overwrites the item's link value attribute.
            PermaLink permaLink = PermaLinkUtility.GetOrCreatePermaLink(selection.Token.Context, permaLinkProperties);
            
            //link component to PermaLink (stores new Link into AttributeValue)
            var permaLinkUrlString = permaLink.GetPermaLinkUrlString();
            LinksValue linksValue = LinksValue.Create(new Link { Locator = permaLinkUrlString, Title = Resources.PermaLinkUrlTitle });
            proxy.SetAttributeValue(PermaLink.LinkValueAttributeType, linksValue);
            return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(selections: StorageUtility.YieldThis(selection)));
        }
        #endregion

        /// <summary>
        /// Runs the full check only for its message. A null result means the link is allowed or
        /// failed for a reason other than the version or selection rule; a null proxy also yields
        /// null.
        /// </summary>
        internal static String GetLinkTypeFeedbackValue(ProxyBase proxy) { 
            CanExecuteInternal(proxy, proxy?.Context, out String typeFeedback);
            return typeFeedback;
        }
    }
}
