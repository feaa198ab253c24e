namespace Evvitor.Base.Framework.FrameworkServices
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Linq;
	using System.Web;
	using Evvitor.Base.Framework.BusinessObjects;
	using Evvitor.Base.Framework.FrameworkServices.Configuration;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
	using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
	using Evvitor.Base.Framework.FrameworkServices.Services;
	using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
	using Evvitor.Base.Framework.FrameworkServices.Utilities;
	using Evvitor.Base.Framework.Method;
	using Evvitor.Base.Framework.Services;
	using Evvitor.Base.Framework.Services.ContextService;
	using Evvitor.Base.Framework.Services.OpenAiService;
	using Evvitor.Base.Framework.Services.OpenAiService.Models;
	using Evvitor.Base.Framework.Utilities;
	using Evvitor.Base.RegularExpressions;

	/// <summary>
	/// Generates a process flow based on the description of the process with the help of OpenAI.
	/// </summary>
	public class GenerateProcessFlow : IViewContentAction
	{
		/// <summary>
		/// The OpenAi service.
		/// </summary>
		private readonly IOpenAiService _openAiService;

		/// <summary>
		/// Initializes a new instance of the <see cref="GenerateProcessFlow"/> class.
		/// </summary>
		public GenerateProcessFlow()
		{
			// The service may be unregistered and left null; the private CanExecute then reports
			// false instead of failing later.
			_openAiService = ServiceLocator.Current.GetService<IOpenAiService>();
		}

		/// <summary>
		/// Create a shape in the given diagram.
		/// </summary>
		/// <param name="diagram">The diagram the shape will be added to.</param>
		/// <param name="shapeType">The shape type of the new shape.</param>
		/// <param name="item">The item of the new shape.</param>
		/// <returns>The newly created shape of the item.</returns>
		private static IShape CreateShape(IDiagram diagram, string shapeType, IItem item)
		{
			var shape = diagram.Storage.CreateTransientShape();

			shape.Item = item;
			shape.Diagram = diagram;
			shape.Type = shapeType;

			StorageUtility.StoreWithDependencies(diagram.Storage, item, shape);

			return shape;
		}

		/// <inheritdoc/>
		public OperationDataResult<bool> CanExecute(FacetViewSelection selection)
		{
			return CanExecute(selection, out _, out _, out _, out _);
		}

		/// <inheritdoc/>
		public OperationDataResult<ViewContentActionResult> Execute(FacetViewSelection selection, IEnumerable<FacetViewSelection> dialogResult)
		{
			if (!CanExecute(selection, out var proxy, out var diagram, out var name, out var token))
			{
				return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
			}

			// Culture 1033 is English (United States), so the item type name sent with the request
			// is always English whatever the user's culture.
			var itemTypeName = proxy.ElementType.GetLocalizedDisplayName(proxy.Context.Storage, CultureInfo.GetCultureInfo(1033), CultureVariant.Standard);

			var processFlow = _openAiService.GenerateProcessFlow(
				proxy.Context,
				new GenerateProcessFlowRequest(itemTypeName, name));

			// A null flow or a flow with no tasks ends the action before any transaction starts,
			// so the diagram is left unchanged.
			if ((processFlow?.Tasks).IsEmpty())
			{
				return new OperationDataResult<ViewContentActionResult>(null, OperationResultType.Error);
			}

			// All shapes, items and sub process diagrams are created in one transaction; an
			// exception before Commit leaves none of them stored.
			using (var transaction = new TransactionScope(proxy.Context.Storage))
			{
				IShape predecessor = null;

				// Only sub process diagrams get start and end events; a main process diagram gets
				// a chain of sub process shapes without them.
				if (diagram.Type == "MTX_SUB_PROCESS")
				{
					predecessor = AddStartShape(diagram);

					// The start event has no name from the request, so it takes the localized
					// display name of its item type.
					EnsureInitialName(proxy.Context, predecessor.Item);
				}

				// Tasks are drawn in ascending Order, not in the order received, because each new
				// shape is connected to the one before it.
				foreach (var task in processFlow.Tasks.OrderBy(x => x.Order))
				{
					if (diagram.Type == "MTX_SUB_PROCESS")
					{
						predecessor = AppendTask(predecessor, task);
					}
					else if (diagram.Type == "MTX_MAIN_PROCESS")
					{
						// Any other diagram type adds nothing here; CanExecute allows only these
						// two types.
						predecessor = AppendSubProcess(token, proxy, predecessor, task);
					}
				}

				if (diagram.Type == "MTX_SUB_PROCESS")
				{
					predecessor = AppendEnd(predecessor);

					EnsureInitialName(proxy.Context, predecessor.Item);
				}

				transaction.Commit();

				// Refreshing the selection makes the view show the newly drawn shapes.
				return new OperationDataResult<ViewContentActionResult>(new ViewContentActionResult(updates: selection.YieldThis()), OperationResultType.Success);
			}
		}

		/// <summary>
		/// Adds a start shape to a diagram.
		/// </summary>
		/// <param name="diagram">The diagram the shape will be added to.</param>
		/// <param name="name">An optional name for the shape.</param>
		/// <param name="description">An optional description for the shape.</param>
		/// <returns>The newly created shape of the diagram.</returns>
		private IShape AddStartShape(IDiagram diagram, string name = null, string description = null)
		{
			// A start event has nothing before it, so it is placed without a connection.
			var shape = CreateShape(diagram, "OTX_EV_START", "STX_EV_START", name, description);

			// Each new shape is stacked above every shape already in the diagram.
			shape.ZIndex = GetMaxZIndex(shape.Diagram) + 1;

			return shape;
		}

		/// <summary>
		/// Appends a shape to a predecessor shape.
		/// </summary>
		/// <param name="predecessor">The shape the newly created shape will be appended to.</param>
		/// <param name="itemType">The item type of the new item.</param>
		/// <param name="shapeType">The shape type of the new shape.</param>
		/// <param name="name">An optional name for the shape.</param>
		/// <param name="description">An optional description for the shape.</param>
		/// <returns>The newly created shape of the predecessor.</returns>
		private IShape Append(IShape predecessor, string itemType, string shapeType, string name = null, string description = null)
		{
			var shape = CreateShape(predecessor.Diagram, itemType, shapeType, name, description);

			// The connection is made before the z-index is set, so the shape's z-index is one
			// above the highest in the diagram at that point.
			ShapeUtility.Connect(predecessor, shape, out _);

			shape.ZIndex = GetMaxZIndex(shape.Diagram) + 1;

			return shape;
		}

		/// <summary>
		/// Appends an end shape to a predecessor shape.
		/// </summary>
		/// <param name="predecessor">The shape the newly created shape will be appended to.</param>
		/// <param name="name">An optional name for the shape.</param>
		/// <returns>The newly created shape of the predecessor.</returns>
		private IShape AppendEnd(IShape predecessor, string name = null)
		{
			return Append(predecessor, "OTX_EV_END", "STX_EV_END", name);
		}

		/// <summary>
		/// Appends a sub process to a predecessor shape.
		/// </summary>
		/// <param name="baseToken">The context token.</param>
		/// <param name="parent">The main process diagram.</param>
		/// <param name="predecessor">The shape the newly created shape will be appended to.</param>
		/// <param name="task">The task of the sub process.</param>
		/// <returns>The newly created shape of the predecessor.</returns>
		private IShape AppendSubProcess(ContextToken baseToken, ProxyBase parent, IShape predecessor, ProcessTask task)
		{
			var contextToken = ContextToken.CreateFacetViewContextToken(baseToken, "TreeList");

			// The sub process diagram is inserted under the selected main process and named from
			// the task title.
			var diagram = contextToken.FacetView.DataSource.Insert(contextToken, parent, "SubProcessDiagram", task.Title);

			if (task.Title is not null)
			{
				diagram.SetAttributeValue("AT_NAME", ExternalServices.GetDataCulture(), task.Title);
			}

			if (task.Description is not null)
			{
				diagram.SetAttributeValue("AT_DESC", ExternalServices.GetDataCulture(), task.Description);
			}

			// The diagram's hierarchical shape is the one that sits in the main process diagram
			// and is linked to the previous step.
			var shape = diagram.HierarchicalShape;

			// The first sub process has no predecessor because main process diagrams get no start
			// event, so it stays unconnected.
			if (predecessor is not null)
			{
				ShapeUtility.Connect(predecessor, shape, out _);
			}

			shape.ZIndex = GetMaxZIndex(shape.Diagram) + 1;

			return shape;
		}

		/// <summary>
		/// Appends a task to a predecessor shape.
		/// </summary>
		/// <param name="predecessor">The shape the newly created shape will be appended to.</param>
		/// <param name="task">The task of the sub process.</param>
		/// <returns>The newly created shape of the predecessor.</returns>
		private IShape AppendTask(IShape predecessor, ProcessTask task)
		{
			return Append(predecessor, "OT_FUNC", "ST_FUNC", task.Title, task.Description);
		}

		/// <summary>
		/// Checks, whether the action can be executed, based on the given facet view selection.
		/// </summary>
		/// <param name="selection">A selected facet view.</param>
		/// <param name="proxy">The out parameter for the selected proxy.</param>
		/// <param name="diagram">The out parameter for the selected diagram.</param>
		/// <param name="name">The out parameter for the selected string value.</param>
		/// <param name="token">The out parameter for the context token.</param>
		/// <returns>True, if action can be executed, otherwise false.</returns>
		private bool CanExecute(FacetViewSelection selection, out ProxyBase proxy, out IDiagram diagram, out string name, out ContextToken token)
		{
			proxy = null;
			diagram = null;
			name = null;
			token = null;

			if (_openAiService is null)
			{
				return false;
			}

			// Viewers cannot change diagrams, so the action is not offered to them.
			if (selection.Token.Role == Role.Viewer)
			{
				return false;
			}

			// The action is offered only when the connected server products include the OpenAI
			// service.
			if (!selection.Token.Context.Configuration.ConnectedServerProducts.Contains("service-openai"))
			{
				return false;
			}

			proxy = selection.FacetView.DataSource.GetProxy(selection);

			if (proxy == default(ProxyBase))
			{
				return false;
			}

			diagram = proxy.GetMappedDiagram();

			if (diagram is null)
			{
				return false;
			}

			if (!diagram.Type.In(["MTX_SUB_PROCESS", "MTX_MAIN_PROCESS"]))
			{
				return false;
			}

			if (selection.FacetView.DataSource.IsReadOnly(selection.Token, proxy))
			{
				return false;
			}

			token = ContextToken.CreateContextTokenWithExtendedFilters(selection.Token, proxy);

			// The name property is read through a detail view token built for the selected proxy.
			token = ContextToken.CreateDetailViewContextToken(token, token.Filters);

			var nameProperty = token.FacetView.DataSource.GetProperty(token, "AT_NAME");

			if (nameProperty is null)
			{
				return false;
			}

			if (!nameProperty.IsAttribute(token.Context, out _))
			{
				return false;
			}

			name = nameProperty.Getter(proxy, token) as string;

			// The process name is what the AI service drafts from, so an empty or blank name
			// disables the action.
			if (string.IsNullOrWhiteSpace(name))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Creates a shape for the given diagram.
		/// </summary>
		/// <param name="diagram">The diagram the shape will be added to.</param>
		/// <param name="itemType">The item type of the new shape.</param>
		/// <param name="shapeType">The shape type of the new shape.</param>
		/// <param name="name">An optional name for the shape.</param>
		/// <param name="description">An optional description for the shape.</param>
		/// <returns>The newly created shape of the diagram.</returns>
		private IShape CreateShape(IDiagram diagram, string itemType, string shapeType, string name, string description)
		{
			// Each generated item gets its own origin key before it is stored.
			var item = diagram.Storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();

			item.Type = itemType;

			// Null name or description leaves the attribute unset; an empty string is still
			// written.
			if (name is not null)
			{
				item.SetAttributeValue("AT_NAME", ExternalServices.GetDataCulture(), name);
			}

			if (description is not null)
			{
				item.SetAttributeValue("AT_DESC", ExternalServices.GetDataCulture(), description);
			}

			return CreateShape(diagram, shapeType, item);
		}

		/// <summary>
		/// Ensures that an item has a initial name.
		/// </summary>
		/// <param name="context">The context.</param>
		/// <param name="item">The item.</param>
		private void EnsureInitialName(IContext context, IItem item)
		{
			// Items without a type, or with a type unknown to the method, keep whatever name they
			// have.
			if (string.IsNullOrWhiteSpace(item?.Type))
			{
				return;
			}

			if (!context.Method.ItemTypes.TryGetValue(item.Type, out var itemType))
			{
				return;
			}

			item.SetInitialNamingAttributeValue(c => itemType.GetLocalizedDisplayName(context.Storage, c, CultureVariant.Standard));
		}

		/// <summary>
		/// Gets the maximum shape index of the diagram.
		/// </summary>
		/// <param name="diagram">The diagram.</param>
		/// <returns>The maximum z-index of the shapes in the diagram.</returns>
		private int GetMaxZIndex(IDiagram diagram)
		{
			// Starts at 0, so on an empty diagram, or one with only negative z-indices, the first
			// new shape gets 1.
			var max = 0;

			foreach (var item in diagram.GetShapes())
			{
				max = Math.Max(max, item.ZIndex);
			}

			return max;
		}
	}
}
