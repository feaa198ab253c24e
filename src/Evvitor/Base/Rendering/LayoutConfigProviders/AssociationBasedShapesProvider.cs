/*
 * Builds a star of shapes for a diagram that has none yet: one structure-building shape for the
 * diagram's central item and, for each item connected to it through facet-view connection groups,
 * a connection shape plus a shape for that neighbor. Apply gathers the relations with
 * GetRelatedItemsInformation, which relies on FindConnection to find the connecting item and its
 * direction, and then passes the list to CreateShapes. GetHash runs the same gathering on a fresh
 * RenderDiagram and hashes displayed attribute values, so the hash follows the content these
 * shapes would show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
	public class AssociationBasedShapesProvider : IShapesProvider, IDiagramHash
	{
		/// <summary>
		/// Lazy iterator over tuples of (relation, connection item, connected item). The center
		/// shape is always yielded first, followed by each connection shape and then its neighbor
		/// shape.
		/// </summary>
		private static IEnumerable<IShape> CreateShapes(ContextToken token, RenderDiagram renderDiagram, List<Tuple<RelationTypes, IItem, IItem>> relatedItems)
		{
			IMethod method = token.Context.Method;
			IItem centerItem = renderDiagram.BaseItem ?? renderDiagram.GetItemOfEntity();
			ShapeRef structureShape = method.GetPossibleShapeTypes(renderDiagram.Type, centerItem.Type).FirstOrDefault(s => s.IsStructureBuilding);
			if (structureShape == null)
			{
				LoggingUtility.LogError(ExternalServices.SystemEventLog, 0, "There is no structure building shape reference for an item of type \"{centerItemType}\" in a diagram of type \"{renderDiagramType}\".", centerItem.Type, renderDiagram.Type);
				// With no structure-building shape type, nothing is yielded, not even the center.
				yield break;
			}

			IShape centerShape = method.CreateNewShape(renderDiagram.Storage, structureShape.Key, renderDiagram, 0, centerItem);
			yield return centerShape;
			foreach (var (relationType, contextItem, connectedItem) in relatedItems)
			{
				ShapeRef shapeRef = method.TryGetShapeReferences(contextItem.Type, renderDiagram.Type, out IEnumerable<ShapeRef> inUseReferences) ? inUseReferences.FirstOrDefault() : null;
				// shapeRef supplies the connection shape type, and shapeRef2 only confirms that a
				// non-structure-building reference exists. A tuple missing either one is skipped
				// without logging.
				ShapeRef shapeRef2 = method.TryGetShapeReferences(contextItem.Type, renderDiagram.Type, out inUseReferences) ? inUseReferences.FirstOrDefault(r => !r.IsStructureBuilding) : null;
				if ((shapeRef != null) && (shapeRef2 != null))
				{
					IShape connectionShape = method.CreateNewShape(renderDiagram.Storage, method.GetShapeType(shapeRef.Key), renderDiagram, 0, contextItem);
					IShape connectedShape = method.CreateNewShape(renderDiagram.Storage, method.GetShapeType(renderDiagram.Type, connectedItem.Type), renderDiagram, 0, connectedItem);
					// Predecessor draws center to neighbor. Any other relation, in practice
					// Successor, draws neighbor to center.
					if (relationType == RelationTypes.Predecessor)
					{
						connectionShape.AddSourceShape(centerShape);
						connectionShape.AddTargetShape(connectedShape);
					}
					else
					{
						connectionShape.AddSourceShape(connectedShape);
						connectionShape.AddTargetShape(centerShape);
					}
					yield return connectionShape;
					yield return connectedShape;
				}
			}
		}

		/// <summary>
		/// Tries each candidate produced by Yield on the connected entity and its element
		/// container. For each candidate, checks in order: context to candidate, candidate to
		/// context, then, if the context item is a version entity, its container in both
		/// directions. The first match wins. Outgoing matches need direction 0 or Source, and
		/// incoming matches need 0 or Target.
		/// </summary>
		private static IItem FindConnection(ContextToken token, ProxyBase contextProxy, ProxyBase connectedProxy, string connectionType, Direction direction, out RelationTypes relationType, out IItem connectedItem)
		{
			ReleaseCycleBehaviourBase behaviour = token.Context.Behaviours.ReleaseBehaviour;
			IItem contextItem = contextProxy.PrimaryEntity.GetItemOfEntity();
			IEntity connectedEntity = connectedProxy.PrimaryEntity;
			foreach (IItem connectedItemVersion in (connectedEntity as IItem).Yield(behaviour.GetElementContainer(connectedEntity)))
			{
				IItem connection = contextItem.GetConnectionItem(connectedItemVersion, connectionType);
				if ((connection != null) && direction.In<Direction>(0, Direction.Source))
				{
					relationType = RelationTypes.Predecessor;
					connectedItem = connectedItemVersion;
					return connection;
				}

				connection = connectedItemVersion.GetConnectionItem(contextItem, connectionType);
				if ((connection != null) && direction.In<Direction>(0, Direction.Target))
				{
					relationType = RelationTypes.Successor;
					connectedItem = connectedItemVersion;
					return connection;
				}

				if (behaviour.IsVersionEntity(contextItem))
				{
					IItem elementContainer = behaviour.GetElementContainer(contextItem);
					connection = elementContainer.GetConnectionItem(connectedItemVersion, connectionType);
					if ((connection != null) && direction.In<Direction>(0, Direction.Source))
					{
						relationType = RelationTypes.Predecessor;
						connectedItem = connectedItemVersion;
						return connection;
					}

					connection = connectedItemVersion.GetConnectionItem(elementContainer, connectionType);
					if ((connection != null) && direction.In<Direction>(0, Direction.Target))
					{
						relationType = RelationTypes.Successor;
						connectedItem = connectedItemVersion;
						return connection;
					}
				}
			}

			// No match leaves both outs cleared and returns null, so the caller drops this
			// neighbor.
			relationType = RelationTypes.None;
			connectedItem = null;
			return null;
		}

		private static List<Tuple<RelationTypes, IItem, IItem>> GetRelatedItemsInformation(ContextToken token, RenderDiagram renderDiagram)
		{
			IContext context = token.Context;
			// The reference entity falls back from BaseItem to OriginalDiagram to the item of the
			// entity.
			IEntity referenceItem = renderDiagram.BaseItem ?? (IEntity)renderDiagram.OriginalDiagram ?? renderDiagram.GetItemOfEntity();
			ProxyBase centerItemProxy = ProxyBase.Get(context, referenceItem);
			// Detail-view token built for the diagram type and the types of the diagram's linked
			// items. Its facet view decides which connection groups are examined.
			ContextToken centerTokenDress = ContextToken.CreateDetailViewContextToken(token, renderDiagram.Type.Yield(renderDiagram.GetLinkedItems().Select(i => i.Type)));
			List<Tuple<RelationTypes, IItem, IItem>> result = new List<Tuple<RelationTypes, IItem, IItem>>();
			IMethod method = token.Context.Method;
			foreach (FacetViewProperty property in centerTokenDress.FacetView.DataSource.GetProperties(centerTokenDress))
			{
				if (property.GroupItem is ConnectedItemsContext connectedItemContext)
				{
					// The connection type is the key of the group's first ordered relation filter.
					// Groups whose type has no shape reference in this diagram type are skipped.
					string connectionType = connectedItemContext.OrderedRelationFilters.FirstOrDefault()?.Key;
					if (method.TryGetShapeReferences(connectionType, renderDiagram.Type, out IEnumerable<ShapeRef> _))
					{
						foreach (ProxyBase connectedItemProxy in connectedItemContext.Get(centerTokenDress, centerItemProxy))
						{
							IItem connectionItem = FindConnection(token, centerItemProxy, connectedItemProxy, connectionType, connectedItemContext.Direction, out RelationTypes relType, out IItem contextItem);
							// Keeps only connections whose connected item's type has a
							// non-structure-building shape reference in this diagram type. The
							// tuple is stored as (relation, connection item, connected item).
							if ((connectionItem != null) && method.TryGetShapeReferences(contextItem.Type, renderDiagram.Type, out IEnumerable<ShapeRef> inUseReferences) && inUseReferences.Any(r => !r.IsStructureBuilding))
							{
								result.Add(Tuple.Create(relType, connectionItem, contextItem));
							}
						}
					}
				}
			}

			return result;
		}

		public IEnumerable<IShape> Apply(IDiagram diagram, ContextToken token)
		{
			// Returns nothing for non-render diagrams and for diagrams that already hold shapes,
			// so existing layouts are never extended.
			if (!(diagram is RenderDiagram renderDiagram) || renderDiagram.GetShapes().IsNotEmpty())
			{
				return Enumerable.Empty<IShape>();
			}

			List<Tuple<RelationTypes, IItem, IItem>> relatedItems = GetRelatedItemsInformation(token, renderDiagram);
			// ToList runs the lazy iterator here, so every shape is created once, during Apply.
			return CreateShapes(token, renderDiagram, relatedItems).ToList();
		}

		/// <summary>
		/// Accepts every shape. Also passed as the shape filter when GetHash builds its
		/// RenderDiagram.
		/// </summary>
		public bool Filter(IShape shape)
		{
			return true;
		}

		public string GetHash(IDiagram diagram, ContextToken token)
		{
			// A null diagram yields a null hash.
			if (diagram == null)
			{
				return null;
			}

			RenderDiagram renderDiagram = new RenderDiagram(diagram, token.Context.Method, diagram.Type, token, null, Filter, false, false);
			var builder = new StringBuilder();
			List<Tuple<RelationTypes, IItem, IItem>> relatedItems = GetRelatedItemsInformation(token, renderDiagram);
			// Hashes the non-null default display attribute values of the center item, resolved
			// through the same fallback as CreateShapes.
			List<string> values = token.Context.Method.GetShapeType(diagram.Type, (renderDiagram.BaseItem ?? renderDiagram.GetItemOfEntity()).Type).DefaultAttributeDisplay.Select(ad => (renderDiagram.BaseItem ?? renderDiagram.GetItemOfEntity()).GetAttributeValueForDisplay(ad.Type)).ExcludeNullValues().ToList();
			builder.Append(values.GetSHA512Hash());
			foreach (var (relType, connectionItem, relatedItem) in relatedItems)
			{
				// For each relation, appends its type, the connection's OriginKey and a hash of
				// the neighbor's display values. Because this follows list order, reordered
				// relations change the final hash.
				builder.Append(relType);
				builder.Append(connectionItem.OriginKey);
				values = token.Context.Method.GetShapeType(diagram.Type, relatedItem.Type).DefaultAttributeDisplay.Select(ad => relatedItem.GetAttributeValueForDisplay(ad.Type)).ExcludeNullValues().ToList();
				builder.Append(values.GetSHA512Hash());
			}

			// The result is the SHA-512 hash of the whole concatenated string.
			return builder.GetSHA512Hash();
		}
	}
}
