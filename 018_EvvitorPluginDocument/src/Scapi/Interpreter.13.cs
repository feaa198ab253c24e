using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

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
    }
}
