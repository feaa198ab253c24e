/*
 * Base shape provider that filters a diagram's shapes and computes a hash of what would be
 * rendered. Apply keeps the shapes Filter accepts and deletes the others from the diagram's
 * storage. Subclasses mostly change only Filter. GetHash builds a render diagram with that same
 * Filter, sorts the shapes, and hashes keys, types, z-order, entity versions and displayed
 * attribute values. Any change in one of these gives a different hash.
 */
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    public class ShapesProvider : IShapesProvider, IDiagramHash
    {
        #region IShapeProvider Members

        /// <summary>
        /// Shapes of any diagram that is not a RenderDiagram are neither deleted nor returned.
        /// </summary>
        public virtual IEnumerable<IShape> Apply(IDiagram diagram, ContextToken token)
        {
            if (!(diagram is RenderDiagram renderDiagram))
                return Enumerable.Empty<IShape>();

            IEnumerable<RenderShape> filteredShapes = renderDiagram.GetShapes().Where(Filter);
            // ToList fixes the set to delete before any deletion, so Except is not re-evaluated
            // while storage changes.
            IEnumerable<RenderShape> shapesToRemove = renderDiagram.GetShapes().Except(filteredShapes).ToList();

            foreach (RenderShape shapeToRemove in shapesToRemove)
                renderDiagram.Storage.Delete(shapeToRemove.PrimaryKey);

            // The Where result is lazy: it is evaluated when the caller enumerates it, after the
            // deletions above.
            return filteredShapes;
        }

        /// <summary>
        /// Default rule: drop corona shapes and keep the rest.
        /// </summary>
        public virtual bool Filter(IShape shape)
        {
            return !shape.IsCoronaShape();
        }

        #endregion

        #region IDiagramHash Members

        /// <summary>
        /// A null diagram gives a null hash; otherwise the work is done in the overridable
        /// GetHashInternal.
        /// </summary>
        public virtual string GetHash(IDiagram diagram, ContextToken token)
        {
            if (diagram is null)
            {
                return null;
            }

            return GetHashInternal(diagram, token);
        }

        protected virtual string GetHashInternal(IDiagram diagram, ContextToken token)
        {
            IMethod method = token.Context.Method;
            // Passing this provider's Filter means the hash covers the same shapes that a
            // subclass's Apply would keep.
            var renderDiagram = new RenderDiagram(diagram, method, diagram.Type, token, null, Filter, false, false);

            // Sorting by OriginKey makes every part below independent of the order in which
            // storage returns shapes.
            List<RenderShape> shapes =
                    renderDiagram.
                        GetShapes().
                        OrderBy(e => e.OriginKey).
                        ToList();

            // Each aspect is hashed on its own and the hashes are joined; the joined string is
            // hashed once more at the end.
            StringBuilder resultBuilder = new StringBuilder();

            resultBuilder.Append(diagram.OriginKey.GetSHA512Hash());
            resultBuilder.Append(new List<string>(shapes.Select(s => s.OriginKey)).GetSHA512Hash());
            resultBuilder.Append(new List<string>(shapes.Select(s => s.Type)).GetSHA512Hash());
            resultBuilder.Append(new List<int>(shapes.Select(s => s.ZIndex)).GetSHA512Hash());

            // Each shape's mapped entity is replaced by its last version when one is found; the
            // string is "major.minor", and "." for a shape without an entity.
            List<string> shapeUsedEntities =
                    new List<string>(
                        shapes.
                            Select(s => s.GetPrimaryMappedEntity()).
                            Select(e => e is null ? null : token.Context.Behaviours.ReleaseBehaviour.GetLastVersionEntity(e, token, default(LastVersionStrategy)) ?? e).
                            Select(e => ( e?.GetAttributeValue<string>("AT_MAJOR_VERSION")) + "." + ( e?.GetAttributeValue<string>("AT_MINOR_VERSION"))));

            resultBuilder.Append(shapeUsedEntities.GetSHA512Hash());

            List<object> shapeAttributeValues =
                    new List<object>(shapes.
                                     SelectMany(
                                        s =>
                                        {
                                            // Attribute displays are created on each shape's
                                            // storage as a side effect of hashing, before they are
                                            // read.
                                            RenderingHelper.CreateAttributeDisplays(token.Context.Method, s.Storage, s, AttributeDisplayCreationMode.Default);

                                            return s.GetAttributeDisplays(null);
                                        }).
                                     Select(ad => (ad.Shape as RenderShape)?.GetDisplayAttributeValue(ad.Type, CultureInfo.CurrentUICulture, renderDiagram.ContextToken.Role, out IEntity _)).
                                     ExcludeNullValues().
                                     Select(adv =>
                                     {
                                         // A bitmap is replaced by a hash of its property ID list;
                                         // any other value goes to the hash as is.
                                         return (adv is System.Drawing.Bitmap bitmap ? bitmap.PropertyIdList.GetSHA512Hash() : adv) as object;
                                     }));

            resultBuilder.Append(shapeAttributeValues.GetSHA512Hash());

            return resultBuilder.GetSHA512Hash();
        }

        #endregion
    }
}
