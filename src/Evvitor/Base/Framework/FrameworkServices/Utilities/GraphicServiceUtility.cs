using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

using Brotli;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Evvitor.Base.Framework.BusinessObjects;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models;
using Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	/// <summary>
	/// Provides graphic service related functionality.
	/// </summary>
	public static class GraphicServiceUtility
	{
		private static readonly String CUSTOM_DATA_KEY = "layoutHash";
		public const String ATTRIBUTE_TYPE_COMPRESSED_LAYOUTS = "ATX_COMPRESSED_LAYOUTS";
		public const String ATTRIBUTE_TYPE_COMPRESSED_LAYOUTS_INFO = "ATX_COMPRESSED_LAYOUTS_INFO";

		public const String LAYOUT_TYPE_FLOW = "flow";
		public const String LAYOUT_TYPE_SWIMLANE_APPLICATIONS = "swimlane-apps";
		public const String LAYOUT_TYPE_SWIMLANE_ROLES = "swimlane-roles";

		#region Public Methods

		/// <summary>
		///   Creates a request object for the <see cref="IExternalGraphicService"/> from a
		///   <paramref name="proxy"/> and the user/context information in <paramref name="token"/>.
		/// </summary>
		/// <param name="proxy"> The proxy to extend.</param>
		/// <param name="token"> The context token which provides the information about the filter rules.</param>
		/// <param name="root"> The created graphic service request root.</param>
		/// <returns>
		///   Returns the serialized request or <c>null</c> if the request could not be created.
		/// </returns>
		public static String CreateRequestJSON(this ProxyBase proxy, ContextToken token, out GraphicServiceRoot root)
		{
			if (token == null)
			{
				throw new ParameterException(nameof(token), nameof(CreateRequestJSON));
			}

			if (proxy == null)
			{
				throw new ParameterException(nameof(proxy), nameof(CreateRequestJSON));
			}

			root = null;

			try
			{
				using (new PerformanceScope(methodName: "UpdateGraphicServiceResult.GraphicServiceUtility.GetRequestJSON", origin: proxy.OriginKey))
				{
					// Get mapped diagram proxy - should always be the case
					if (proxy.GetMappedDiagram() == null) {
						return null;
					}

					// Get diagram lane configuration for swimlane layout type
					var roleLaneConfig = GetLaneInfo(proxy, token, isVertical: true, LAYOUT_TYPE_SWIMLANE_ROLES);
					// Both calls use the vertical layout keys only.
					var applicationLaneConfig = GetLaneInfo(proxy, token, isVertical: true, LAYOUT_TYPE_SWIMLANE_APPLICATIONS);

					// Prepare diagram lane configuration for initialization of settings
					var diagramLaneInfos = new Dictionary<String, IDiagramLaneInfo>() { { LAYOUT_TYPE_FLOW, null } };
					if (roleLaneConfig != null) {
						diagramLaneInfos.Add(LAYOUT_TYPE_SWIMLANE_ROLES, roleLaneConfig);
					}

					if (applicationLaneConfig != null) {
						diagramLaneInfos.Add(LAYOUT_TYPE_SWIMLANE_APPLICATIONS, applicationLaneConfig);
					}

					// Prepare settings providing diagram dependent information
					var settings = GraphicServiceRoot.GetSettings("json", LAYOUT_TYPE_FLOW, diagramLaneInfos);

					// Get additional configurations and build graphic service request
					var configs		= GraphicServiceRoot.GetConfiguration(default, diagramLaneInfos, token.Context.Storage);
					var fromProxy 	= GraphicServiceRoot.FromProxy(token, proxy, settings, configs);

					// Validate created root
					if ((fromProxy == null) || (fromProxy.IsValid == false)) {
						if ((fromProxy != null) && (fromProxy.IsValid == false)) {
							token.Context.EventLog?.LogError(0, "Graphic Service: RequestJSON could not be created for context: " + token.Context.Id + " and element: " + proxy.OriginKey + " since the request is not valid.");
						}
						return null;
					}

					root = fromProxy;

					// Serialize proxy to GraphicServiceRoot
					return JsonConvert.SerializeObject(fromProxy, new JsonSerializerSettings()	{ NullValueHandling = NullValueHandling.Ignore, } );
				}
			}
			catch (Exception e)
			{
				token.Context.EventLog?.LogError(0, "Graphic Service: RequestJSON could not be created for context: " + token.Context.Id + " and element: " + proxy.OriginKey);
				e.LogException();
			}

			return null;
		}

		/// <summary>
		///   Creates a <see cref="GraphicServiceElement" /> from a
		///   <see cref="TokenContext.EntityInfo" /> of <paramref name="token" />
		///   using the rules from <paramref name="shapeProxy" />.
		/// </summary>
		/// <param name="token"> The context token.</param>
		/// <param name="shapeProxy"> The proxy who defines the structure of the <see cref="GraphicServiceElement" />.</param>
		/// <param name="elementSettings"> The element settings.</param>
		/// <returns>
		///   Returns the created <see cref="GraphicServiceElement" /> or <c>null</c> if the
		///   <paramref name="shapeProxy" /> or <paramref name="token" /> is null.
		/// </returns>
		public static GraphicServiceElement FromProxy(ContextToken token, ProxyBase shapeProxy, ElementSettings elementSettings)
		{
			if (token == null)
				return null;
			if (shapeProxy == null)
				return null;

			return Create(token, shapeProxy, elementSettings);
		}

		/// <summary>
		///   Determines all edges.
		/// </summary>
		/// <param name="graphicServiceContent"> The graphic element root.</param>
		/// <param name="proxies"> The proxies.</param>
		/// <returns> An array of all edges.</returns>
		public static IEnumerable<GraphicServiceContentEdge> GetEdges(this GraphicServiceContent graphicServiceContent, IEnumerable<ProxyBase> proxies)
		{
			// Edges are connection items, read from the defining shape or, if that is missing, the
			// hierarchical shape.
			return proxies.Where(p => (p.DefiningShape ?? p.HierarchicalShape).Item != null && (p.DefiningShape ?? p.HierarchicalShape).Item.Kind == ItemKind.CXN).Select(p => new GraphicServiceContentEdge(graphicServiceContent.Token, p));
		}

		/// <summary>
		///   Gets the graphic result action using the specified context and request content.
		/// </summary>
		/// <param name="context"> The context.</param>
		/// <param name="requestContent"> The request content.</param>
		/// <returns> System.String.</returns>
		public static String GetGraphicResultAction(IContext context, String requestContent)
		{
			if (context == null)
				throw new ParameterException(nameof(context), nameof(GetGraphicResultAction));
			if (String.IsNullOrEmpty(requestContent))
				throw new ParameterException(nameof(requestContent), nameof(GetGraphicResultAction));

			// Get current external service interface
			var graphicService = ServiceLocator.Current.GetService<IExternalGraphicService>();
			// With no external graphic service registered, no response is returned. The caller
			// then stores nothing and keeps the old hash.
			if (graphicService == null)
				return null;

			return graphicService.GetLayouts(context, requestContent);
		}

		/// <summary>
		///   Get lane and swimlane relevant information for <paramref name="proxy"/> using the provided rules.
		/// </summary>
		/// <param name="proxy"> The proxy.</param>
		/// <param name="isVertical"> True or false.</param>
		/// <param name="layoutType"> The layout type.</param>
		/// <returns> <see cref="IDiagramLaneInfo"/> </returns>
		public static IDiagramLaneInfo GetLaneInfo(ProxyBase proxy, ContextToken token, Boolean isVertical, String layoutType)
		{
			if (proxy == null) {
				throw new ParameterException(nameof(proxy), nameof(GetLaneInfo));
			}

			if (token == null) {
				throw new ParameterException(nameof(token), nameof(GetLaneInfo));
			}

			// Get diagram proxy
			var mappedDiagram = proxy.GetMappedDiagram();
			if (mappedDiagram == null) {
				return null;
			}

			// Map requested layoutType to external layout key
			String externalLayoutKey = String.Empty;

			// Matching uses the lower-cased type. Null or unknown types fall through to the flow
			// (process) layout keys.
			switch (layoutType?.ToLower()) {
				case LAYOUT_TYPE_SWIMLANE_APPLICATIONS:
					externalLayoutKey = isVertical ? "VerticalSwimlaneApplications" : "HorizontalSwimlaneApplications";
					break;
				case LAYOUT_TYPE_SWIMLANE_ROLES:
					externalLayoutKey = isVertical ? "VerticalSwimlane" : "HorizontalSwimlane";
					break;
				case LAYOUT_TYPE_FLOW:
				default:
					externalLayoutKey = isVertical ? "VerticalProcess" : "HorizontalProcess";
					break;
			}

			// Layout configuration set?
			if (proxy.Context.LayoutConfig.Types.TryGetValue(mappedDiagram.Type, out var externalLayout) == false) {
				return null;
			}

			// External layout exists?
			if (externalLayout.Layouts.TryGetValue(externalLayoutKey, out var layoutRef) == false) {
				return null;
			}

			// Validate using given rules
			if (UserUtility.IsValid(layoutRef, token) == false) {
				return null;
			}

			// External layout get referenced Layout
			if (proxy.Context.LayoutConfig.Layouts.TryGetValue(externalLayoutKey, out var layout) == false) {
				return null;
			}

			// Get lane configuration for requested Layout
			return layout.Layouter?.Providers?.LaneDetectionProvider?.GetLaneInfo(mappedDiagram, token);
		}

		/// <summary>
		///   Gets the lane relevant related elements (relevant for type of lane determination like swimlane) for the
		///   proxy using the provided laneInfo rules.
		/// </summary>
		/// <param name="proxy"> The proxy.</param>
		/// <param name="laneInfo"> The diagram lane information based on configured providers for providing of swimlane orientated views.</param>
		/// <returns> All lane relevant elements.</returns>
		public static HashSet<GraphicServiceContentNode.LaneRelevantElementIdElement> GetLaneRelevantRelatedElements(ProxyBase proxy, Dictionary<String, IDiagramLaneInfo> laneInfo)
		{
			if (proxy == null)
			{
				throw new ParameterException(nameof(proxy), nameof(GetLaneRelevantRelatedElements));
			}

			var result = new HashSet<GraphicServiceContentNode.LaneRelevantElementIdElement>();

			// A null lane map gives an empty set rather than an exception.
			if (laneInfo == null) {
				return result;
			}

			var shape = proxy.DefiningShape ?? proxy.HierarchicalShape;
			Dictionary<IEntity, HashSet<String>> lanes = new Dictionary<IEntity, HashSet<String>>();

			foreach (var info in laneInfo) {
				if (info.Value != null) {
					// Iterate over every determined lane structure and get entities for current shape
					foreach(var current in info.Value.LaneInfos.Where((info) => info.Value?.ContainsKey(shape.PrimaryKey) ?? false).SelectMany((info) => info.Key.Entities)) {
						// An entity found under several layout types gathers all of their keys.
						// For example, an entity found under both swimlane views gets
						// {"swimlane-roles", "swimlane-apps"}, and one result entry is created per
						// entity.
						if (lanes.ContainsKey(current) == false) {
							lanes[current] = new HashSet<String>() { info.Key, };
						} else {
							lanes[current].Add(info.Key);
						}
					}
				}
			}

			foreach (var value in lanes) {
				result.Add(new GraphicServiceContentNode.LaneRelevantElementIdElement(value.Key, value.Value));
			}

			return result;
		}

		/// <summary>
		///   Gets the layout type key from internal representation, e.g a frontend map request identifier.
		/// </summary>
		/// <param name="layoutType"> Type of the layout.</param>
		/// <returns> An API orientated layout identifier.</returns>
		public static String GetLayoutTypeKey(String layoutType)
		{
			String result;

			// Maps an external layout identifier to its layout type, case-insensitively. The
			// orientation is dropped, so both vertical and horizontal map to the same type.
			// Unknown or null identifiers give an empty string.
			switch (layoutType?.ToLower()) {
				case "externallayoutswimlaneapplicationsvertical"	: result = LAYOUT_TYPE_SWIMLANE_APPLICATIONS; break;
				case "externallayoutswimlaneapplicationshorizontal"	: result = LAYOUT_TYPE_SWIMLANE_APPLICATIONS; break;
				case "externallayoutswimlanerolesvertical"			: result = LAYOUT_TYPE_SWIMLANE_ROLES; break;
				case "externallayoutswimlaneroleshorizontal"		: result = LAYOUT_TYPE_SWIMLANE_ROLES; break;
				case "externallayoutvertical"						: result = LAYOUT_TYPE_FLOW; break;
				case "externallayouthorizontal"						: result = LAYOUT_TYPE_FLOW; break;
				default												: result = String.Empty; break;
			}

			return result;
		}

		/// <summary>
		///   determines the lcids
		/// </summary>
		/// <param name="root"> The root.</param>
		/// <returns> System.Collections.Generic.IEnumerable&lt;System.Int32&gt;.</returns>
		/// <exception cref="ParameterException">root</exception>
		public static IEnumerable<int> GetLcids(GraphicServiceRoot root)
		{
			if (root == null)
			{
				throw new ParameterException(nameof(root), nameof(GetLcids));
			}

			// If any configuration asks for the default LCID, or there are no configurations,
			// every data culture is used. Otherwise only the first configuration's LCID is used.
			if (root.Configurations.Any(c => c.IsDefaultLcid == true) || root.Configurations.Count == 0)
				return root.Token.Context.Storage.GetDataCultures().Select(c => c.LCID);
			return StorageUtility.YieldThis(root.Configurations.First().Lcid);
		}

		/// <summary>
		///   determines all nodes
		/// </summary>
		/// <param name="graphicServiceContent"> The graphic element root.</param>
		/// <param name="proxies"> The proxies.</param>
		/// <returns> System.Collections.Generic.IEnumerable&lt;Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models.GraphicServiceApi.GraphicServiceContentNode&gt;.</returns>
		public static IEnumerable<GraphicServiceContentNode> GetNodes(GraphicServiceContent graphicServiceContent, IEnumerable<ProxyBase> proxies)
		{
			// Nodes are objects, element containers and system items. They are ordered by z-index
			// so the request keeps their stacking order.
			return proxies.Where(p =>
			{
				var shape = p.DefiningShape ?? p.HierarchicalShape;

				return shape.Item != null && shape.Item.Kind.In(ItemKind.OBJ, ItemKind.ElementContainer, ItemKind.SYS);
			})
				.OrderBy(p => (p.DefiningShape ?? p.HierarchicalShape).ZIndex)
				.Select(p => new GraphicServiceContentNode(graphicServiceContent.Token, p, graphicServiceContent.LaneInfo));
		}

		/// <summary>
		///   Attempts to resolve the related pool of the current page
		/// </summary>
		/// <param name="token"> The token.</param>
		/// <returns> The id of the related pool, if found; otherwise null</returns>
		public static GraphicServiceContentNodeProperties.PoolIdElement GetPoolForShape(ContextToken token, ProxyBase proxy)
		{
			var definingShape = proxy.DefiningShape ?? proxy.HierarchicalShape;

			if (definingShape == null)
				return null;

			// Resolve associated pools of the shape
			var poolContext = ShapeHelper.GetPoolsContext(token, definingShape, out var diagramProxy);
			if (poolContext == null)
				return null;

			// Resolve top-level pool
			var pool = poolContext.Get(token, diagramProxy).FirstOrDefault();
			if (pool == null)
				return null;

			// Get the related container element of the pool shape
			var container = token.Context.Behaviours.ReleaseBehaviour.GetElementContainer(pool.PrimaryEntity);
			if (container == null)
				return null;

			// The pool is identified by the origin key of its element container, not by the pool
			// shape itself.
			return new GraphicServiceContentNodeProperties.PoolIdElement(container.OriginKey);
		}

		/// <summary>
		///   Gets the saved external layout from <paramref name="diagram"/> (if any), according to the <paramref name="requestedLayoutType"/>.
		/// </summary>
		/// <param name="diagram"> The diagram.</param>
		/// <param name="requestedLayoutType"> Type of the requested layout.</param>
		/// <returns> The already saved layout info or null; (In case of a utility error).</returns>
		public static String GetSavedExternalLayout(IDiagram diagram, String requestedLayoutType, Configuration.LayoutConfiguration.Orientation orientation)
		{
			if (diagram == null)
				return null;

			if (String.IsNullOrEmpty(requestedLayoutType))
				return null;

			var layoutInfoAttribute = StorageUtility.GetAttributeValue<String>(diagram, ATTRIBUTE_TYPE_COMPRESSED_LAYOUTS_INFO);
			if (layoutInfoAttribute == null)
				return null;

			var layoutInfos = new List<GraphicServiceLayoutInfo>();

			try
			{
				layoutInfos = JsonConvert.DeserializeObject<List<GraphicServiceLayoutInfo>>(layoutInfoAttribute);
			}
			catch (Exception e)
			{
				e.LogException(exceptionInfo: "Diagram with orign key " + diagram.OriginKey + " has invalid layout Info. JSON could not be parsed");

				return null;
			}

			if ((layoutInfos == null) || layoutInfos.IsEmpty())
				return null;

			// The layout info list is checked first, so the layouts attribute is decompressed only
			// if the requested type and orientation were recorded.
			if (layoutInfos.Exists(i => i.Name.Equals(requestedLayoutType, StringComparison.InvariantCultureIgnoreCase) && i.Orientation == orientation) == false)
				return null;

			// Get special key for requested layout[Type]
			var orientationString = orientation.ToString().ToLower();
			// Stored layout keys combine the type with the lower-cased orientation name. For
			// example, type "flow" with an orientation named Vertical gives "flow_vertical".
			var requestedLayoutTypeKeyWithOrientation = (requestedLayoutType + "_" + orientationString).ToLowerInvariant();

			var savedLayoutsAttribute = StorageUtility.GetAttributeValue<String>(diagram, ATTRIBUTE_TYPE_COMPRESSED_LAYOUTS);
			if (savedLayoutsAttribute == null)
				return null;

			var layouts = Enumerable.Empty<GraphicServiceResultLayout>();

			try
			{
				// The attribute holds Base64 of Brotli-compressed UTF-8 JSON. A failure at any of
				// these steps is logged and gives null.
				var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(savedLayoutsAttribute).DecompressFromBrotli());
				if (String.IsNullOrEmpty(decoded) == true)
					return null;

				layouts = JsonConvert.DeserializeObject<List<GraphicServiceResultLayout>>(decoded);
			}
			catch (Exception e)
			{
				e.LogException(exceptionInfo: "Diagram with orign key " + diagram.OriginKey + " has invalid layouts. JSON could not be extracted/parsed.");

				return null;
			}

			if (layouts.IsEmpty())
				return null;

			// Get JSON for requested layout[Type]
			var jRaw = layouts.FirstOrDefault(l => l.Key.Equals(requestedLayoutTypeKeyWithOrientation, StringComparison.InvariantCultureIgnoreCase))?.Value;
			if (jRaw == null)
				return null;

			// Is value null?
			if (jRaw.Value == null)
				return null;

			return jRaw.Value.ToString();
		}

		/// <summary>
		///   Determines whether is hash value calculation value changed for given graphic service request state.
		/// </summary>
		/// <param name="root"> The state of the graphic service request.</param>
		/// <param name="calculatedHash"> The calculated hash from payload.</param>
		/// <returns> True if hash from payload changed from stored values in proxy element.</returns>
		public static Boolean HasGraphicServiceHashValueChanged(GraphicServiceRoot root, out String calculatedHash)
		{
			// Assigned before the null check so the out value is defined on every path, including
			// the exception.
			calculatedHash = null;

			if (root == null) {
				throw new ParameterException(nameof(root), nameof(HasGraphicServiceHashValueChanged));
			}

			var culture = CultureInfo.InvariantCulture;
			var hashAttributeType = "application/x-attribute.hash." + ATTRIBUTE_TYPE_COMPRESSED_LAYOUTS;
			var storedHashValue = StorageUtility.GetAttributeValue<String>(root.Proxy.PrimaryEntity, hashAttributeType);

			// Calculate hash SHA256 from root element after normalizing
			using (new PerformanceScope(methodName: "HasHashValueChanged." + nameof(GraphicServiceRoot) +  "." + nameof(root.GetHash), origin: root.Proxy.OriginKey))
			{
				calculatedHash = root.GetHash();
			}

			// A missing stored hash (null) counts as a change, so the first run on a diagram
			// always requests layouts.
			if (calculatedHash != storedHashValue) {
				// Only staged here; the attribute is written after a successful save.
				SetHashValue(root.Proxy.PrimaryEntity, hashAttributeType, culture, calculatedHash);
				return true;
			}

			return false;
		}

		/// <summary>
		///   Processes the graphic service response and writes this to stash per relevant elements.
		/// </summary>
		/// <param name="proxy"> The proxy element to save graphic service response for.</param>
		/// <param name="responseValue"> The response value.</param>
		public static Boolean ProcessAndSaveGraphicResult(ProxyBase proxy, String responseValue)
		{
			if (proxy == null) {
				throw new ParameterException(nameof(proxy), nameof(ProcessAndSaveGraphicResult));
			}

			if (String.IsNullOrEmpty(responseValue)) {
				LoggingUtility.LogWarning(proxy.Context.EventLog, 0, "Graphic Service: Brotli encoded string was null for " + proxy.Id);
				return false;
			}

			// The response is stored as-is. GetSavedExternalLayout later reads it back as Base64
			// text of Brotli-compressed UTF-8 JSON.
			StorageUtility.SetAttributeValue(proxy.PrimaryEntity, ATTRIBUTE_TYPE_COMPRESSED_LAYOUTS, CultureInfo.InvariantCulture, responseValue);

			return true;
		}

		/// <summary>
		///   Sets the layout information.
		/// </summary>
		/// <param name="entity"> The entity.</param>
		/// <param name="root"> The graphic service request root.</param>
		public static void SetLayoutInfo(IEntity entity, GraphicServiceRoot root)
		{
			if (entity == null)
			{
				return;
			}

			if (root == null)
			{
				return;
			}

			var value = JsonConvert.SerializeObject(root.LayoutInfos, new DefaultJsonSerializerSettings());

			StorageUtility.SetAttributeValue(entity, ATTRIBUTE_TYPE_COMPRESSED_LAYOUTS_INFO, CultureInfo.InvariantCulture, value);
		}

		/// <summary>
		///   Updates the GraphicServiceResult attribute type if it is possible.
		/// </summary>
		/// <param name="selection"> The selection with the properties needed.</param>
		/// <returns>
		///   Returns the hash of the graphic service request; otherwise null.
		/// </returns>
		/// <exception cref="ParameterException">selection</exception>
		public static String UpdateGraphicServiceResult(FacetViewSelection selection)
		{
			if (selection == null)
			{
				throw new ParameterException(nameof(selection), nameof(UpdateGraphicServiceResult));
			}

			// Is Feature enabled?
			if (selection.Token.Context.ActivatedFeatures.Contains(Features.GRAPHIC_SERVICE_EXTERNAL_LAYOUTING_FEATURE) == false) {
				return null;
			}

			var token = selection.Token;
			var proxy = selection.Token.FacetView.DataSource.GetProxy(token, selection.ContextKey);
			if (proxy == null)
			{
				return null;
			}

			// If shape proxy is in released state, create a viewer context to ensure that it is not blocked due to lacking User permissions.
			if (token.Context.Behaviours.ReleaseBehaviour.IsInStateCategoryReleased(proxy.PrimaryEntity))
			{
				token = ContextToken.CreateContextToken(token, Role.Viewer);
			}

			// Is required attribute defined?
			if (StorageUtility.IsAttributePossible(proxy.PrimaryEntity, ATTRIBUTE_TYPE_COMPRESSED_LAYOUTS) == false) {
				return null;
			}

			// The root is assigned before serialization. It can therefore be set while the JSON is
			// null, which is why the JSON is checked again after the hash comparison.
			var jsonRequest = CreateRequestJSON(proxy, token, out GraphicServiceRoot root);
			if (root == null) {
				return null;
			}

			// Has hash value for graphic service request changed since last save?
			if (HasGraphicServiceHashValueChanged(root, out String calculatedHash) == false) {
				return calculatedHash;
			}

			if (String.IsNullOrEmpty(jsonRequest)) {
				LoggingUtility.LogWarning(selection.Token.Context.EventLog, 0, "Graphic Service: No RequestJSON could be generated for " + selection.ContextKey);
				return null;
			}

			var responseValue = GetGraphicResultAction(selection.Token.Context, jsonRequest);

			// The hash is persisted only when a non-empty response was stored. This keeps the
			// stored layouts and the stored hash in step.
			if (ProcessAndSaveGraphicResult(root.Proxy, responseValue)) {
				UpdateStoredHashValue(root.Proxy.PrimaryEntity, root);
			}

			return calculatedHash;
		}

		#endregion Public Methods

		#region Methods

		/// <summary>
		/// Builds one element from a shape proxy. Returns null when the properties cannot be read;
		/// attributes and related elements are added only when the settings ask for them.
		/// </summary>
		private static GraphicServiceElement Create(ContextToken token, ProxyBase shapeProxy, ElementSettings elementSettings)
		{
			// Id differs, so compute it.
			var id = ModelUtility.GetId(shapeProxy, token.Context.Behaviours.ReleaseBehaviour, false);

			// Create an empty model element, which must be filled.
			var element = new GraphicServiceElement(token, shapeProxy, elementSettings, id);

			// Iterate through recursions and set up all element properties.

			var culture = elementSettings.Lcids.IsEmpty() ? shapeProxy.Context.DefaultDataCulture : CultureInfo.GetCultureInfo(elementSettings.Lcids.First());
			// The "@@" prefix marks types that have no API name. The check below depends on this
			// same prefix.
			if (!element.Properties.ReadFromProxy(shapeProxy, token.Role, token.User, culture, createTypeNameFallbackWithPrefix: "@@"))
				return null;

			// Connections are left out of the warning. Any other element whose type still carries
			// the "@@" prefix has no API name.
			if (element.Properties.Kind != GraphicServiceElementProperties.ElementKind.Connection && element.Properties.Type.StartsWith("@@"))
			{
				LoggingUtility.LogWarning(token.Context.EventLog, 0, "Type {0} with unknown API name will not be exported.", shapeProxy.PrimaryEntityType.Name);
			}

			if (elementSettings.ResolveAttributes)
			{
				element.Attributes.AddRange(GetAttributes(element, token));
			}

			if (elementSettings.ResolveRelated)
			{
				element.Related.AddRange(GetRelatedElements(element));
			}

			return element;
		}

		private static ElementAttribute CreateAttribute(ProxyBase proxy, HashSet<CultureInfo> cultures, ApiProperty apiProperty)
		{
			var valueDefinitions         = new List<ElementAttributeValue>();
			IAttributeType attributeType = apiProperty.AttributeType;

			if (attributeType == null)
			{
				return null;
			}

			// Invariant-culture attributes produce exactly one value. Other attributes produce one
			// value per culture that has the attribute.
			if (attributeType.IsInvariantCulture == true )
			{
				CreateAttributeValue(proxy, attributeType, CultureInfo.InvariantCulture, apiProperty, valueDefinitions);
			}
			else
			{
				foreach (CultureInfo culture in cultures)
				{
					CreateAttributeValue(proxy, attributeType, culture, apiProperty, valueDefinitions);
				}
			}

			// An attribute with no values at all is left out.
			ElementAttribute elementAttribute = valueDefinitions.IsEmpty() ? null : new ElementAttribute(apiProperty, valueDefinitions);

			if( elementAttribute == null )
			{
				return null;
			}

			// Descriptions are sent as single-line text. Their values are also truncated below.
			if (apiProperty.ApiName == "description")
			{
				elementAttribute.Type = AttributeDataType.SingleLineText;
			}

			return elementAttribute;
		}

		private static void CreateAttributeValue(ProxyBase proxy, IAttributeType attributeType, CultureInfo culture, ApiProperty apiProperty, List<ElementAttributeValue> attributeValues)
		{
			if( proxy == null )
			{
				return;
			}
			if( attributeType == null )
			{
				return;
			}
			if (culture == null)
			{
				return;
			}
			if (apiProperty == null)
			{
				return;
			}
			if (attributeValues == null)
			{
				return;
			}
			
			// Only descriptions are capped, at 300 characters; -1 turns truncation off.
			if (TryCreateElementAttributeValue(proxy, attributeType, culture, apiProperty.ApiName == "description" ? 300 : -1, out ElementAttributeValue elementAttributeValue))
			{
				attributeValues.Add(elementAttributeValue);
			}
		}

		private static String GetApiNameOfSelectionValue(IContext context, string value)
		{
			if (!context.Method.ValueTypes.TryGetValue(value, out ISelectableValue selectionValue))
				return value;

			return selectionValue.GetApiName(context.Storage);
		}

		private static IEnumerable<ElementAttribute> GetAttributes(GraphicServiceElement element, ContextToken token)
		{
			var attributes  = new List<ElementAttribute>();
			var context     = element.ExpandedToken;

			if (context == null)
				return attributes;

			var proxy = element.Proxy;
			if (proxy == null)
			{
				return attributes;
			}

			// If a version entity exists for the role and user, attributes are read from that
			// version, using a token with filters extended for it.
			var versionEntity = context.Context.Behaviours.ReleaseBehaviour.GetVersionEntity(element.Proxy.PrimaryEntity, token.Role, token.User);
			if (versionEntity != null)
			{
				proxy = ProxyBase.GetOrCreate(context.Context, versionEntity);
				if (proxy == null)
				{
					return attributes;
				}

				context = ContextToken.CreateContextTokenWithExtendedFilters(token, proxy);
				if (context == null)
				{
					return attributes;
				}
			}

			// A null Select list means all API properties are taken. Otherwise the names are
			// matched ignoring case. Properties are sorted by API name so the output order is
			// stable.
			var apiProperties = context.ApiProperties.Values.Where(property => !String.IsNullOrEmpty(property.ApiName) && property.AttributeType != null &&
				(element.ElementSettings.Select == null || element.ElementSettings.Select.Contains(property.ApiName, StringComparer.OrdinalIgnoreCase)))
				.OrderBy(property => property.ApiName);

			// Determine languages to be used.
			var cultures = !(element.ElementSettings.Lcids?.Any() ?? false) ? context.Context.DataCultures :
				new HashSet<CultureInfo>(context.Context.DataCultures.Where(c => element.ElementSettings.Lcids.Contains(c.LCID)));

			// Iterate through the final list and retrieve the attribute.
			foreach (var property in apiProperties)
			{
				var elementAttribute = CreateAttribute(proxy, cultures, property);

				// commit to final output.
				if (elementAttribute != null)
					attributes.Add(elementAttribute) ;
			}

			return attributes;
		}

		private static IEnumerable<GraphicServiceElementsRelated> GetRelatedElements(GraphicServiceElement element)
		{
			var related   = new List<GraphicServiceElementsRelated>();

			// Iterate through the final list and retrieve the shapes and related elements.
			foreach (var property in element.ExpandedToken.ApiProperties.Values.Where(property => property.RelatedContext != null &&
					(element.ElementSettings.Select == null || element.ElementSettings.Select.Contains(property.ApiName, StringComparer.OrdinalIgnoreCase))).OrderBy(property => property.ApiName))
			{
				var contextProxies = property.RelatedContext.Get(element.ExpandedToken, element.Proxy);
				// Properties whose related context returns no proxies add no entry. Related
				// elements are referenced by origin key.
				if (contextProxies.IsNotEmpty())
				{
					var relatedProxies = contextProxies.Select(rp => rp.OriginKey);

					related.Add(new GraphicServiceElementsRelated(property.ApiName, property.RelatedContext.ShortKey, relatedProxies));
				}
			}

			return related;
		}

		/// <summary>
		/// Stages the new hash in the entity's custom data instead of writing the attribute. It is
		/// persisted later by UpdateStoredHashValue, and only after a response has been saved. If
		/// the service fails, the stored attribute keeps the old hash, so the next call still sees
		/// a change and sends the request again.
		/// </summary>
		private static void SetHashValue(IEntity entity, String hashAttributeType, CultureInfo culture, String calculatedHash)
		{
			// Add new entry in advanced property collection for requested hashAttributeType
			if ((entity.GetOrAddCustomData(CUSTOM_DATA_KEY, (_) => new ConcurrentDictionary<Tuple<String, Int32>, String>()) as ConcurrentDictionary<Tuple<String, Int32>, String>) is not ConcurrentDictionary<Tuple<String, Int32>, String> customData) {
				return;
			}

			// The key uses the LCID of the culture passed in. Callers pass the invariant culture,
			// which matches the key UpdateStoredHashValue builds.
			Tuple<String, Int32> key = Tuple.Create<String, Int32>(hashAttributeType, culture.LCID);

			customData.AddOrUpdate(key,
				(_) => calculatedHash,
				(_, __) => calculatedHash
			);
		}

		private static Boolean TryCreateElementAttributeValue(ProxyBase proxy, IAttributeType attributeType, CultureInfo culture, Int32 maxTextLength, out ElementAttributeValue elementAttributeValue)
		{
			elementAttributeValue = null;

			IAttribute attribute = proxy.PrimaryEntity.GetAttribute(attributeType.Name, culture);
			if (attribute == null)
			{
				return false;
            }

			object value;

			switch (attributeType.DataType)
			{
				case AttributeDataType.SelectionValue:
					// Selection values are sent by their API name. A value not found among the
					// method's value types is sent unchanged.
					value = GetApiNameOfSelectionValue(proxy.Context, $"{attribute.Value}");
					break;
				case AttributeDataType.LinksValue:
					// Links are made absolute. If the value is not a LinksValue, the raw value is
					// kept.
					value = (attribute.Value as LinksValue)?.GetAbsoluteLinks(proxy.Context) ?? attribute.Value;
					break;
				case AttributeDataType.Html:
					// HTML is sent as plain text when the attribute offers it.
					value = attribute is IAttributePlainText plainText ? plainText.PlainTextValue : attribute.Value;
					break;
				default:
					value = attribute.Value;
					break;
			}

			// A null value produces no entry for this culture.
			if (value == null)
			{
				return false;
			}

			// Truncation adds an ellipsis only when text was cut. For example, 350 characters
			// become the first 300 plus "…", 301 in total, while 120 characters stay unchanged.
			if (maxTextLength > 0)
			{
				var s = value.ToString();
				value = s.Substring(0, Math.Min(maxTextLength, s.Length)) + (s.Length > maxTextLength ? "…":string.Empty);
			}

			elementAttributeValue = new ElementAttributeValue() { Lcid = culture.LCID, Value = value, };

			return true;
		}

		/// <summary>
		/// Persists the hash and the layout info together, once the compressed layouts have been
		/// written.
		/// </summary>
		private static void UpdateStoredHashValue(IEntity entity, GraphicServiceRoot root)
		{
			var culture = CultureInfo.InvariantCulture;
			var hashAttributeType = "application/x-attribute.hash." + ATTRIBUTE_TYPE_COMPRESSED_LAYOUTS;

			// Determine attribute key
			var key = Tuple.Create<String, Int32>(hashAttributeType, CultureInfo.InvariantCulture.LCID);
			var customData = entity.GetOrAddCustomData(CUSTOM_DATA_KEY, (_) => new ConcurrentDictionary<Tuple<String, Int32>, String>()) as ConcurrentDictionary<Tuple<String, Int32>, String>;

			// Determine Hash value. Calculate hash value if not already available
			String hashValue = customData.GetOrAdd(key, (_) => root.GetHash());
			StorageUtility.SetAttributeValue(entity, hashAttributeType, culture, hashValue);

			// Save compressed layout information
			SetLayoutInfo(entity, root);

			// Remove attribute hash value from customData
			DictionaryUtility.TryRemove<Tuple<String, Int32>, String>(customData, key);
		}

		#endregion Methods
	}
}
