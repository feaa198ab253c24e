using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.Document.Properties;
using Evvitor.Plugin.Document.Utilities;

namespace Evvitor.Plugin.Document.Scapi
{
    public sealed partial class Interpreter
    {
        #region folder functions

        /// <summary>
        /// containeddiagrams(folder): the diagrams directly in the folder, like containedfolder gives
        /// its sub folders.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The diagrams of the folder.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __containeddiagrams(object[] parameterValues)
        {
            return new ArrayList(GetFolderParameter(parameterValues, nameof(__containeddiagrams)).GetChildDiagrams().ToList());
        }

        /// <summary>
        /// containeditems(folder): the items directly in the folder.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The items of the folder.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __containeditems(object[] parameterValues)
        {
            return new ArrayList(GetFolderParameter(parameterValues, nameof(__containeditems)).GetChildItems().ToList());
        }

        /// <summary>
        /// diagrampath(diagram): the names of the folders that hold the diagram, from the top folder
        /// down, joined by "/".
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The folder path of the diagram.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __diagrampath(object[] parameterValues)
        {
            if (parameterValues.Length != 1 || !(parameterValues[0] is IDiagram diagram))
            {
                throw new ArgumentException($"The number of arguments must be 1 and the first parameter an IDiagram. ({nameof(__diagrampath).Substring(2)})");
            }

            return GetFolderPath(diagram.Parent);
        }

        /// <summary>
        /// entitypath(entity): the folder path of an item, a diagram or a folder (a folder's own name
        /// ends the path); entities outside folders have an empty path.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The folder path of the entity.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __entitypath(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({nameof(__entitypath).Substring(2)})");
            }

            switch (parameterValues[0])
            {
                case IDiagram diagram:
                    return GetFolderPath(diagram.Parent);
                case IItem item:
                    return GetFolderPath(item.Parent);
                case IFolder folder:
                    return GetFolderPath(folder);
                default:
                    return string.Empty;
            }
        }

        private static IFolder GetFolderParameter(object[] parameterValues, string functionName)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({functionName.Substring(2)})");
            }

            return parameterValues[0] as IFolder ?? throw new ArgumentException($"First parameter is null or can't be converted to IFolder. ({functionName.Substring(2)})");
        }

        private static string GetFolderPath(IFolder folder)
        {
            var names = new List<string>();
            for (var current = folder; current != null; current = current.Parent)
            {
                names.Insert(0, current.GetDisplayName(Culture));
            }

            return string.Join("/", names);
        }

        #endregion folder functions

        #region diagram functions

        /// <summary>
        /// getChildDiagram(shape): the diagram the shape's item links to as its child, or null.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The child diagram.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __getChildDiagram(object[] parameterValues)
        {
            if (parameterValues.Length != 1 || !(parameterValues[0] is IShape shape))
            {
                throw new ArgumentException($"The number of arguments must be 1 and the first parameter an IShape. ({nameof(__getChildDiagram).Substring(2)})");
            }

            return shape.GetChildDiagram(null, _contextToken);
        }

        /// <summary>
        /// getinnerdiagrams(diagram): the child diagrams of the diagram's shapes, each once, without the
        /// diagram itself and without those the user may not see.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The inner diagrams.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __getinnerdiagrams(object[] parameterValues)
        {
            if (parameterValues.Length != 1 || !(parameterValues[0] is IDiagram diagram))
            {
                throw new ArgumentException($"The number of arguments must be 1 and the first parameter an IDiagram. ({nameof(__getinnerdiagrams).Substring(2)})");
            }

            var innerDiagrams = diagram.GetShapes()
                .Select(shape => shape.GetChildDiagram(null, _contextToken))
                .Where(child => child != null && !child.Equals(diagram))
                .Distinct();
            return Filter(innerDiagrams, GetFacetElementProxyCanAccessPredicate<IDiagram>(), _contextToken);
        }

        /// <summary>
        /// getstandardprocesshierarchy(diagram): the process hierarchy below the diagram as a list of
        /// [diagram, level as text] entries, the diagram itself at level 0; each further level is
        /// taken by getstandardprocesshierarchy_nextlevel until a level adds no diagram.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The list of [diagram, level] entries.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __getstandardprocesshierarchy(object[] parameterValues)
        {
            if (parameterValues.Length != 1 || !(parameterValues[0] is IDiagram diagram))
            {
                throw new ArgumentException($"The number of arguments must be 1 and the first parameter an IDiagram. ({nameof(__getstandardprocesshierarchy).Substring(2)})");
            }

            var hierarchy = new ArrayList { new ArrayList { diagram, "0" } };
            var expanded = new ArrayList();
            for (var level = 1; ; level++)
            {
                var next = (ArrayList)__getstandardprocesshierarchy_nextlevel(new object[] { hierarchy, (float)level, expanded });
                if (next.Count == hierarchy.Count)
                {
                    return next;
                }

                hierarchy = next;
            }
        }

        #endregion diagram functions

        #region attribute and version functions

        /// <summary>
        /// attribute_bool(entity, attributeType): whether the entity's yes/no attribute is set in the
        /// interpreter culture; an unset attribute counts as no.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The attribute value.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 2.</exception>
        private object __attribute_bool(object[] parameterValues)
        {
            var entity = GetEntityAttributeParameters(parameterValues, nameof(__attribute_bool), out var attributeTypeName);
            return entity.GetAttributeValue<bool>(attributeTypeName, Culture);
        }

        /// <summary>
        /// attribute_ext(entity, attributeType): the value of a simple attribute (yes/no, text, date,
        /// number, identifier) as text in the interpreter culture; empty when the attribute is unset.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The attribute value as text.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 2.</exception>
        private object __attribute_ext(object[] parameterValues)
        {
            var entity = GetEntityAttributeParameters(parameterValues, nameof(__attribute_ext), out var attributeTypeName);
            return Convert.ToString(entity.GetAttributeValue(attributeTypeName, Culture), Culture) ?? string.Empty;
        }

        /// <summary>
        /// attribute_links(entity, attributeType): the links of the entity's links attribute, each as a
        /// hyperlink showing its title (or its address without one); a link with a protocol points at
        /// the web link address when one is configured.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The list of hyperlinks; empty without links.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 2.</exception>
        private object __attribute_links(object[] parameterValues)
        {
            var entity = GetEntityAttributeParameters(parameterValues, nameof(__attribute_links), out var attributeTypeName);
            var links = entity.GetAttributeValue<LinksValue>(attributeTypeName, CultureInfo.InvariantCulture)?.Links ?? Enumerable.Empty<Link>();
            return new ArrayList(links.Select(link => __externallink(new object[] { GetLinkLocator(link.Locator, link.FileProtocolKey), link.Title ?? string.Empty })).ToList());
        }

        /// <summary>
        /// entityisreleasedversion(entity): whether the entity is in a released (or in effect) state
        /// of the release cycle; false without a release cycle.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>True for a released version.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __entityisreleasedversion(object[] parameterValues)
        {
            var entity = GetEntityParameter(parameterValues, nameof(__entityisreleasedversion));
            return _releaseCycleBehaviour != null && _releaseCycleBehaviour.IsInStateCategoryReleased(entity);
        }

        /// <summary>
        /// entityversioncontainer(entity): the version container the entity's version belongs to, or
        /// null without one.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The version container.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __entityversioncontainer(object[] parameterValues)
        {
            var entity = GetEntityParameter(parameterValues, nameof(__entityversioncontainer));
            return _releaseCycleBehaviour?.GetVersionContainers(entity).FirstOrDefault();
        }

        private static IEntity GetEntityParameter(object[] parameterValues, string functionName)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException($"The number of arguments must be 1. ({functionName.Substring(2)})");
            }

            return parameterValues[0] as IEntity ?? (parameterValues[0] as ProxyBase)?.PrimaryEntity
                ?? throw new ArgumentException($"First parameter is null or can't be converted to IEntity. ({functionName.Substring(2)})");
        }

        private static IEntity GetEntityAttributeParameters(object[] parameterValues, string functionName, out string attributeTypeName)
        {
            if (parameterValues.Length != 2)
            {
                throw new ArgumentException($"The number of arguments must be 2. ({functionName.Substring(2)})");
            }

            attributeTypeName = parameterValues[1] as string ?? throw new ArgumentException($"Second parameter (attributeTypeName) is null or can't be converted to string. ({functionName.Substring(2)})");
            return parameterValues[0] as IEntity ?? (parameterValues[0] as ProxyBase)?.PrimaryEntity
                ?? throw new ArgumentException($"First parameter is null or can't be converted to IEntity. ({functionName.Substring(2)})");
        }

        #endregion attribute and version functions

        #region permalink parameters

        /// <summary>
        /// The permalink target: the first argument as an entity, a proxy or a shape; a shape links
        /// its item as shown by that shape.
        /// </summary>
        private void GetPermalinkEntityAndProxy(object[] parameterValues, out IEntity linkEntity, out ProxyBase linkProxy)
        {
            switch (parameterValues[0])
            {
                case ProxyBase proxy:
                    linkEntity = proxy.PrimaryEntity;
                    linkProxy = proxy;
                    break;
                case IShape shape:
                    linkEntity = shape;
                    linkProxy = ProxyBase.Create(_contextToken.Context, shape.Item, shape);
                    break;
                case IEntity entity:
                    linkEntity = entity;
                    linkProxy = ProxyBase.Create(_contextToken.Context, entity);
                    break;
                default:
                    throw new ArgumentException($"First parameter is null or can't be converted to IEntity or ProxyBase. ({nameof(__permalink).Substring(2)})");
            }
        }

        /// <summary>
        /// The optional second argument: whether the link points at this version rather than at the
        /// element; no by default.
        /// </summary>
        private static void GetPermalinkOption(object[] parameterValues, out bool versionDependent)
        {
            versionDependent = parameterValues.Length > 1 && parameterValues[1] != null && Convert.ToBoolean(parameterValues[1]);
        }

        /// <summary>
        /// The optional third argument: the format of the link text; null shows the name.
        /// </summary>
        private static void GetPermalinkDisplayTextFormat(object[] parameterValues, out string displayTextFormat)
        {
            displayTextFormat = parameterValues.Length > 2 ? parameterValues[2] as string : null;
        }

        #endregion permalink parameters

        #region attribute functions

        /// <summary>
        /// attribute_multiselect(entity, attributeType): the display texts of the values selected in
        /// the entity's multi-selection attribute, in the interpreter culture; empty when nothing is
        /// selected.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The list of the selected values' texts.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 2.</exception>
        private object __attribute_multiselect(object[] parameterValues)
        {
            var entity = GetEntityAttributeParameters(parameterValues, nameof(__attribute_multiselect), out var attributeTypeName);
            var method = FallbackMethod ?? entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            IAttributeType attributeType = null;
            if (method == null || !method.AttributeTypes.TryGetValue(attributeTypeName, out attributeType) || attributeType.DataType != AttributeDataType.MultiSelectionValue)
            {
                throw new ArgumentException($"Second parameter (attributeTypeName) is no multi-selection attribute type. ({nameof(__attribute_multiselect).Substring(2)})");
            }

            var selected = entity.GetAttributeValue(attributeTypeName, attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : Culture) as IEnumerable ?? Enumerable.Empty<string>();
            // Each value is shown on its own, whether it is stored as a key or as a selectable value.
            return new ArrayList(selected.Cast<object>()
                .Select(value => StorageUtility.GetAttributeValueForDisplayFromValue(value is ISelectableValue selectable ? (object)new[] { selectable } : new[] { Convert.ToString(value, CultureInfo.InvariantCulture) }, attributeType, Culture, entity, true))
                .Where(text => !string.IsNullOrEmpty(text))
                .ToList());
        }

        /// <summary>
        /// attributesofkey(entity, attributeType): the values of the entity's attribute of this key in
        /// each culture that holds one: the invariant culture, then the data cultures of its storage.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The list of the attribute values.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 2.</exception>
        private object __attributesofkey(object[] parameterValues)
        {
            var entity = GetEntityAttributeParameters(parameterValues, nameof(__attributesofkey), out var attributeTypeName);
            var cultures = new[] { CultureInfo.InvariantCulture }.Concat(entity.Storage.GetDataCultures()).ToList();
            return new ArrayList(entity.GetAttributes(new[] { attributeTypeName }, cultures)
                .Where(attribute => attribute.Value != null)
                .OrderBy(attribute => cultures.IndexOf(attribute.Culture))
                .Select(attribute => attribute.Value)
                .ToList());
        }

        /// <summary>
        /// Formats an attribute text for the document: rich text (HTML) becomes RTF, plain text is
        /// escaped (<see cref="HtmlToRtf" />).
        /// </summary>
        /// <param name="value">The attribute text.</param>
        /// <param name="attributeTypeKey">The attribute type the text comes from, named in warnings; may be null.</param>
        /// <param name="tableNestingLevel">The table depth the text is written at; tables of the text
        /// become real table rows only outside of tables.</param>
        /// <returns>The preformatted RTF.</returns>
        private object __formatAttribute(string value, string attributeTypeKey, int tableNestingLevel)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return new Pre(HtmlToRtf(value, attributeTypeKey ?? "UNKNOWN", tableNestingLevel));
        }

        #endregion attribute functions

        #region category functions

        /// <summary>
        /// diagramcategory(diagram): the category name of the diagram's type in the method; empty
        /// without one.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The category name.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __diagramcategory(object[] parameterValues)
        {
            if (parameterValues.Length != 1 || !(parameterValues[0] is IDiagram diagram))
            {
                throw new ArgumentException($"The number of arguments must be 1 and the first parameter an IDiagram. ({nameof(__diagramcategory).Substring(2)})");
            }

            var method = FallbackMethod ?? diagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            IDiagramType diagramType = null;
            method?.DiagramTypes.TryGetValue(diagram.Type, out diagramType);
            return diagramType?.CategoryName ?? string.Empty;
        }

        /// <summary>
        /// entitycategory(entity): the category name of the entity's item or diagram type in the
        /// method; empty for other entities and types without one.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The category name.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __entitycategory(object[] parameterValues)
        {
            var entity = GetEntityParameter(parameterValues, nameof(__entitycategory));
            var method = FallbackMethod ?? entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            return (method?.FindEntityType(entity) as ICategorized)?.CategoryName ?? string.Empty;
        }

        #endregion category functions

        #region configuration functions

        /// <summary>
        /// configstringvalue(key[, fallback]): the configured (localized) string of the key in the
        /// interpreter culture; an unknown key is reported and gives the fallback, or the key itself
        /// without one.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The configured string.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1 or 2.</exception>
        private object __configstringvalue(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 2)
            {
                throw new ArgumentException($"The number of arguments must be 1 or 2. ({nameof(__configstringvalue).Substring(2)})");
            }

            var key = parameterValues[0] as string;
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException($"First parameter (key) is null or can't be converted to string. ({nameof(__configstringvalue).Substring(2)})");
            }

            var strings = ContextStorage.GetFromApplicationLayerStorage(als => als.Context.GetStrings(Culture));
            if (strings.AllStrings.ContainsKey(key))
            {
                return strings.Localize(key);
            }

            if (parameterValues.Length > 1 && parameterValues[1] != null)
            {
                LogEvent(TraceEventType.Warning, EventClass.General, Resources.Warning_LocalizationKeyNotFoundFallback, key);
                return Convert.ToString(parameterValues[1], Culture);
            }

            LogEvent(TraceEventType.Warning, EventClass.General, Resources.Warning_LocalizationKeyNotFound, key);
            return key;
        }

        #endregion configuration functions

        #region facet view functions

        /// <summary>
        /// facetviewdata(entity[, facetName][, facetViewName][, tableNestingLevel]): the child
        /// elements of the entity in the facet view (default "Processes" / "DocumentExportProperties")
        /// as a matrix: the header row, then the rows of the children with their property values as
        /// attribute gives them.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The matrix [header, rows]; null when the entity is not in the facet view.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1 to 4.</exception>
        private object __facetviewdata(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 4)
            {
                throw new ArgumentException($"The number of arguments must be 1 to 4. ({nameof(__facetviewdata).Substring(2)})");
            }

            var entity = parameterValues[0] as IEntity ?? (parameterValues[0] as ProxyBase)?.PrimaryEntity
                ?? throw new ArgumentException($"First parameter (entity) is null or can't be converted to IEntity. ({nameof(__facetviewdata).Substring(2)})");
            var facetName = parameterValues.Length > 1 ? parameterValues[1] as string ?? "Processes" : "Processes";
            var facetViewName = parameterValues.Length > 2 ? parameterValues[2] as string ?? "DocumentExportProperties" : "DocumentExportProperties";
            // As with properties: the fourth parameter, or a number in the last place, is the table
            // nesting level.
            var tableNestingLevel = parameterValues.Length > 3 ? Convert.ToInt32(parameterValues[3])
                : parameterValues.Length > 1 && parameterValues[parameterValues.Length - 1] is float level ? Convert.ToInt32(level) : 0;

            if (!_contextToken.Context.Facets.TryGetValue(facetName, out var facet) || !facet.Type.FacetViews.TryGetValue(facetViewName, out var facetView))
            {
                throw new ArgumentException($"The facet view '{facetViewName}' was not found in facet '{facetName}'. ({nameof(__facetviewdata).Substring(2)})");
            }

            var newContextToken = ContextToken.CreateFacetContextToken(ContextToken.CreateContextTokenWithExtendedFilters(_contextToken, entity, null), facet, facetView);
            var proxy = newContextToken.FacetView.DataSource.GetProxy(newContextToken, entity.OriginKey);
            if (proxy == null)
            {
                LogEvent(TraceEventType.Error, EventClass.General, Resources.Message_ErrorInExpression, "__facetviewdata", "The proxy with id " + entity.OriginKey + " was not found in facet view '" + facetViewName + "' in facet '" + facetName + "'. (__facetviewdata)");
                return null;
            }

            return ConversionUtility.ToMatrix(ContextToken.CreateContextTokenWithExtendedFilters(newContextToken, proxy), proxy, true, (value, attributeType) => __attribute(new object[] { value, attributeType, tableNestingLevel }));
        }

        /// <summary>
        /// getChildren(entity): the entities below the entity's proxy in the facet view that applies
        /// to it (the hierarchical view, else the default view; as for entitypathentities), without
        /// those the user may not see.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The child entities; empty without a facet view.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __getChildren(object[] parameterValues)
        {
            var entity = GetEntityParameter(parameterValues, nameof(__getChildren));
            var facet = _contextToken?.Context?.Rules?.DetermineFacet(entity);
            var facetView = facet?.Type?.HierarchicalView ?? facet?.Type?.DefaultView;
            if (facetView?.DataSource == null)
            {
                return new ArrayList();
            }

            var localContextToken = new ContextToken(_contextToken.Context, _contextToken.Role, _contextToken.User, facet, facetView);
            var proxy = facetView.DataSource.GetProxy(localContextToken, entity.OriginKey);
            if (proxy == null)
            {
                return new ArrayList();
            }

            var children = facetView.DataSource.GetProxies(localContextToken, proxy).Select(child => child.PrimaryEntity);
            return Filter(children, GetFacetElementProxyCanAccessPredicate<IEntity>(), _contextToken);
        }

        #endregion facet view functions

        #region release functions

        /// <summary>
        /// getreleasehistory(entity): the released and expired versions of the entity, as the release
        /// history lists them, without those the user may not see; empty without a release cycle.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>The version entities of the release history.</returns>
        /// <exception cref="System.ArgumentException">The number of arguments must be 1.</exception>
        private object __getreleasehistory(object[] parameterValues)
        {
            var entity = GetEntityParameter(parameterValues, nameof(__getreleasehistory));
            if (_releaseCycleBehaviour == null)
            {
                return new ArrayList();
            }

            var history = _releaseCycleBehaviour.GetReleaseCycleHistoryInfos(_contextToken, entity, Culture).Select(info => info.Entity);
            return Filter(history, GetFacetElementProxyCanAccessPredicate<IEntity>(), _contextToken);
        }

        /// <summary>
        /// calculateperfomancevalues: a keyword of the template language whose calculation is not part
        /// of this plugin; a template that uses it fails like one with an unknown keyword.
        /// </summary>
        /// <param name="parameterValues">The parameter values.</param>
        /// <returns>Never returns.</returns>
        /// <exception cref="System.NotSupportedException">Always.</exception>
        private object __calculateperfomancevalues(object[] parameterValues)
        {
            throw new NotSupportedException($"The keyword '{nameof(__calculateperfomancevalues).Substring(2)}' is not supported by this document exporter.");
        }

        #endregion release functions
    }
}
