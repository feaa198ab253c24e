/*
 * Produces a short note for a diagram stating whether its flow and its element are localized.
 * GetValue resolves the diagram's proxy and facet and builds an administrator diagram-view token.
 * It then asks two helpers for a flow note and an element note, each of which returns localized
 * text or null. Non-null notes are joined with a newline, and every early exit returns an empty
 * string. IsEmpty recomputes the value and judges it by the attribute type's emptiness rule when
 * the method defines that type.
 */
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    public class DiagramNote : IAttributeValueProvider
    {
        private const string DIAGRAM_NOTE_ELEMENT_LOCALIZED_KEY = "DiagramNoteString.ElementLocalized";
        private const string DIAGRAM_NOTE_FLOW_LOCALIZED_KEY = "DiagramNoteString.FlowLocalized";

        /// <summary>
        /// Walks up the facet view's proxy hierarchy, starting with the given proxy, to the nearest
        /// proxy whose cycle element type supports variants. Without a facet view data source there
        /// is no hierarchy to walk, so no note is produced.
        /// </summary>
        private static string GetLocalizedElementNote(ContextToken token, ProxyBase proxy, CultureInfo culture)
        {
            var facetView = token.FacetView?.DataSource;
            var releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;

            var parentProxy = proxy;

            if (facetView != null)
            {
                while (parentProxy != null)
                {
                    var cycleElementType = releaseCycleBehaviour.GetReleaseCycleElementType(parentProxy.PrimaryEntity);
                    if (cycleElementType?.SupportsVariants == true)
                    {
                        break;
                    }

                    parentProxy = facetView.GetParentProxy(token, parentProxy);
                }
            }
            else
            {
                parentProxy = null;
            }

            // A note is only possible when a variant-capable proxy was found and it is not the
            // master. After that, the given proxy's own element must be localized.
            if (parentProxy == null || releaseCycleBehaviour.IsMaster(parentProxy.PrimaryEntity))
            {
                return null;
            }

            if (releaseCycleBehaviour.IsElementLocalized(proxy.PrimaryEntity))
            {
                return FrameworkServicesLocalizationUtility.AsLocalizable(DIAGRAM_NOTE_ELEMENT_LOCALIZED_KEY).GetLocalizedDisplayName(token.Context.Storage, culture);
            }

            return null;
        }

        private static string GetLocalizedFlowNote(ContextToken token, ProxyBase proxy, CultureInfo culture)
        {
            var releaseCycleBehaviour = token.Context.Behaviours.ReleaseBehaviour;

            // Master flows never get a note. Otherwise the flow localization text is returned only
            // when the proxy's flow is localized.
            if (releaseCycleBehaviour.IsMaster(proxy.PrimaryEntity))
            {
                return null;
            }

            if (releaseCycleBehaviour.IsFlowLocalized(proxy))
            {
                return FrameworkServicesLocalizationUtility.AsLocalizable(DIAGRAM_NOTE_FLOW_LOCALIZED_KEY).GetLocalizedDisplayName(token.Context.Storage, culture);
            }

            return null;
        }

        #region IAttributeValueProvider Members

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (!(entity is IDiagram diagram))
            {
                return string.Empty;
            }

            var proxy = ProxyBase.Get(context, diagram);
            if (proxy == null)
            {
                return string.Empty;
            }

            var facet = context.Rules.DetermineFacet(diagram);
            if (facet == null)
            {
                return string.Empty;
            }

            // The token uses the Administrator role, the current user, the diagram's facet and the
            // element type's default view. GetLocalizedElementNote depends on this token's
            // FacetView data source to find parent proxies.
            var contextToken = ContextToken.CreateDiagramViewContextToken(context, Role.Administrator, context.Storage.CurrentUserEntity, facet, proxy.ElementType.DefaultView);

            // The flow note is added before the element note, so the joined text reads e.g. "flow
            // text\nelement text". When both notes are null, the result is an empty string.
            var notes = new LinkedList<string>();
            notes.AddLast(GetLocalizedFlowNote(contextToken, proxy, culture));
            notes.AddLast(GetLocalizedElementNote(contextToken, proxy, culture));

            if (!notes.ExcludeNullValues().IsNotEmpty())
            {
                return string.Empty;
            }

            return string.Join("\n", notes.ExcludeNullValues()) ?? string.Empty;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if (!MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
            {
                // When the method has no attribute type for this name, only a null value counts as
                // empty.
                return GetValue(context, entity, culture, type) == null;
            }

            return AttributeUtility.IsEmpty(attributeType, GetValue(context, entity, culture, type));
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object value)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
