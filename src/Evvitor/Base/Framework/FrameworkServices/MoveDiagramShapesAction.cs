/*
 * Checks and performs moving a connected group of shapes onto a target diagram. CanExecute
 * requires the selection's context proxy to exist, to be valid for the Editor role and to be
 * writable. GetComponentDict changes the diagram and type of each group shape not yet on the
 * target diagram.
 */
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices
{
	/// <summary>
	/// Diagram Action to move shapes from one diagram to another.
	/// </summary>
	public class MoveDiagramShapesAction : DiagramShapesActionBase
	{
		/// <summary>
		/// Initialize a diagram move action
		/// </summary>
		public MoveDiagramShapesAction()
		{
		}
		/// <inheritdoc/>
		public override OperationDataResult<bool> CanExecute(FacetViewSelection selection, IEnumerable<ProxyBase> proxies)
		{
			// Only the token, context key, version key and route data are passed, so the proxy is
			// resolved for the context element alone.
			var proxy = selection.FacetView.DataSource.GetProxy(new FacetViewSelection(selection.Token, selection.ContextKey, null, null, selection.VersionKey, null, selection.RouteData));
			if (proxy == null)
			{
				return false;
			}

			if (!proxy.ElementType.IsValidByRoles(Role.Editor))
			{
				// Only the role check returns UnAuthorized; the other failures return a plain
				// false.
				return new OperationDataResult<bool>(false, OperationResultType.UnAuthorized, Resources.UnAuthorized);
			}

			if (selection.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
			{
				return false;
			}

			return true;
		}

		/// <inheritdoc/>
		public override bool IsCopying => false;

		/// <inheritdoc/>
		protected override Dictionary<IPrimaryKey, IShape> GetComponentDict(List<IShape> connectedComponentList, Dictionary<IPrimaryKey, ProxyBase> proxiesToMoveCopy, ContextToken token, IDiagram targetDiagram)
		{
			// ToDictionary throws if two shapes share a primary key; the dictionary also serves as
			// the membership test further down.
			var dict = connectedComponentList.ToDictionary(s => s.PrimaryKey);
			foreach (var shape in dict.Values)
			{
				if (shape.Diagram != targetDiagram)
				{
					// The new type is computed while the shape still references its old diagram.
					var newType = CheckDiagramMappings(token.Context, shape, targetDiagram);
					shape.Diagram = targetDiagram;

					shape.Type = newType;

					foreach (var sourceShape in shape.GetSourceShapes())
					{
						// If any of the source shape's own source shapes is moved as well, move it too
						if (sourceShape.GetSourceShapes().Any(s => dict.ContainsKey(s.PrimaryKey)))
						{
							sourceShape.Diagram = targetDiagram;
						}
					}

					// Corona shapes follow the moved shape without any condition.
					foreach (var shapeOfShape in shape.GetCoronaShapes())
					{
						shapeOfShape.Diagram = targetDiagram;
					}
				}
			}

			// Source and corona shapes that were pulled along are not added to the returned
			// dictionary.
			return dict;
		}
	}
}
