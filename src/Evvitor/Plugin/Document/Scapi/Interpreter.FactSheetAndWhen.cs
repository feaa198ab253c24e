/*
 * Implements script functions that an interpreter calls by name, each taking its arguments as one
 * positional object array. The functions cover release-cycle diagram lookups, ordering the shapes
 * of an entity's scope, collecting fact-sheet shape sets around a center shape, writing trace
 * messages, and the when/otherwise branches of a choose block. Argument errors raise
 * ArgumentException, and the message ends with the function name with its leading two underscores
 * removed. Functions that take an entity first pass it through the facet access predicate and fail
 * when it is filtered out. The block functions share _blockStack: when and otherwise expect a
 * Choose on top, push their own block, and whenend pops it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QUT;
using System.Diagnostics;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using rtp = Evvitor.Base.Framework.ComponentModel.EvvitorDocumentPropertyAttribute;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Plugin.Document.Utilities;
using Evvitor.Base.Framework.Storage;
using Evvitor.Plugin.Document.Properties;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using System.Collections;
using rtpPlugin = Evvitor.Plugin.Document.Scapi;
using scapiUtility = Evvitor.Plugin.Document.Utilities;

namespace Evvitor.Plugin.Document.Scapi
{
	public sealed partial class Interpreter
	{
		#region private methods
		#region releasecyclediagram
		/// <summary>
		/// Returns the state event shape that follows a release task shape, as reported by the
		/// diagram that contains the task. It takes exactly one argument, which must be an IShape.
		/// </summary>
		private Object __releasecyclediagramsuccessoreventshape(object[] parameterValues)
		{
			if (parameterValues.Length != 1) { throw new ArgumentException(string.Concat("The number of arguments must be 1. (", "__releasecyclediagramsuccessoreventshape".Substring(2), ")")); }
			IShape task = parameterValues[0] as IShape;
			if (task == null) { throw new ArgumentException(string.Concat("First parameter is null or can't be converted to IShape. (", "__releasecyclediagramsuccessoreventshape".Substring(2), ")")); }
			// The item type is checked before the diagram type, so a task shape on a release-cycle
			// diagram is required on both counts before the diagram is asked for the successor.
			if (task.Item.Type != "OTX_SYSTASK_RELEASE") { throw new ArgumentException(string.Concat("First parameter IShape isn't of type 'system task release'. (", "__releasecyclediagrampredecessoreventshape".Substring(2), ")")); }
			IDiagram releaseCycleDiagram = task.Diagram;
			if (releaseCycleDiagram.Type != "MTX_RELEASE_CYCLE_STATE") { throw new ArgumentException(string.Concat("First parameter IShape doesn't belong to a diagram of type 'release cycle diagram'. (", "__releasecyclediagramsuccessoreventshape".Substring(2), ")")); }
			return releaseCycleDiagram.GetSuccessorStateEventShapeFromTaskShape(task);
		}
		/// <summary>
		/// Returns the release-cycle task information for an entity as a matrix built against the
		/// context storage.
		/// </summary>
		private Object __releasecyclediagramtaskdata(object[] parameterValues)
		{
			if (parameterValues.Length < 1 || parameterValues.Length > 2) { throw new ArgumentException(string.Concat("The number of arguments must be 1 or 2. (", "__releasecyclediagramtaskdata".Substring(2), ")")); }
			IEntity proposeEntity = parameterValues[0] as IEntity;
			if (proposeEntity == null) { throw new ArgumentException(string.Concat("First parameter is null or can't be converted to IEntity. (", "__releasecyclediagramtaskdata".Substring(2), ")")); }
			// The optional second argument is converted with Convert.ToBoolean and defaults to
			// false when absent. It is passed on as the flag for subsequent task releases.
			bool subSequentTaskReleases = parameterValues.Length > 1 ? Convert.ToBoolean(parameterValues[1]) : false;
			// Filtering the single entity through the access predicate yields an empty list when
			// the current user may not access it, and that case is turned into an
			// ArgumentException.
			var proposeEntities = Filter<IEntity, IEntity>(new[] { proposeEntity }, GetFacetElementProxyCanAccessPredicate<IEntity>(), _contextToken);
			if (proposeEntities.Count == 0) { throw new ArgumentException(string.Concat("Insufficient access rights to first parameter, that should be a IEntity. (", "__releasecyclediagramtaskdata".Substring(2), ")")); }
			return _contextToken.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleTaskInfos(_contextToken, (IEntity)proposeEntities[0], subSequentTaskReleases).ToMatrix(_contextToken.Context.Storage, true);
		}
		/// <summary>
		/// Returns the release-cycle history for an entity as a matrix. String values are formatted
		/// at the requested table nesting level.
		/// </summary>
		private Object __releasecyclehistorydata(object[] parameterValues)
		{
			if (parameterValues.Length < 1 || parameterValues.Length > 2) { throw new ArgumentException(string.Concat("The number of arguments must be 1 or 2. (", "__releasecyclehistorydata".Substring(2), ")")); }
			IEntity proposeEntity = parameterValues[0] as IEntity;
			if (proposeEntity == null) { throw new ArgumentException(string.Concat("First parameter is null or can't be converted to IEntity. (", "__releasecyclehistorydata".Substring(2), ")")); }
			// The optional second argument is the table nesting level, converted with
			// Convert.ToInt32; when absent it defaults to 0.
			var tableNestingLevel = parameterValues.Length > 1 ? Convert.ToInt32(parameterValues[1]) : 0;
			var proposeEntities = Filter<IEntity, IEntity>(new[] { proposeEntity }, GetFacetElementProxyCanAccessPredicate<IEntity>(), _contextToken);
			if (proposeEntities.Count == 0) { throw new ArgumentException(string.Concat("Insufficient access rights to first parameter, that should be a IEntity. (", "__releasecyclehistorydata".Substring(2), ")")); }
			// Only string values in Format handling mode are rewritten, through __formatAttribute
			// at the captured nesting level. Any other mode or value type passes through
			// unchanged.
			Func<rtp.TypeHandlingMode, Object, Object> customHandler = (h, v) => h == rtp.TypeHandlingMode.Format && v is String ? this.__formatAttribute((String)v, null, tableNestingLevel) : v;
			return _contextToken.Context.Behaviours.ReleaseBehaviour.GetReleaseCycleHistoryInfos(_contextToken, (IEntity)proposeEntities[0]).ToMatrix(_contextToken.Context.Storage, true, customHandler);
		}
		#endregion releasecyclediagram

		#region scope

		/// <summary>
		/// Filters given, already filtered entities (entity) by a facet and returns a ordered ArrayList with contained entities
		/// </summary>
		/// <param name="parameterValues">entity, facet (default Processes)</param>
		/// <returns>Ordered entities that passed the filters</returns>
		private Object __scopefilteredentities(Object[] parameterValues)
		{
			if (parameterValues.Length < 1 || parameterValues.Length > 2) { throw new ArgumentException(string.Concat("The number of arguments must be 1, or 2. (", "__scopefilteredentities".Substring(2), ")")); }
			IEntity entity = parameterValues[0] as IEntity;
			if (entity == null) { throw new ArgumentException(string.Concat("First parameter (entity) is null or can't be converted to IEntity. (", "__scopefilteredentities".Substring(2), ")")); }
			// The facet key falls back to "Processes" when the second argument is missing or null.
			// Any non-null value is used through its ToString.
			string facetKey = parameterValues.Length > 1 && parameterValues[1] != null ? parameterValues[1].ToString() : "Processes";
			Facet facet;
			FacetView facetView;
			// The call fails when the facet is unknown or its type lacks a "PersonalizedDiagram"
			// view, because the proxy lookup and ordering below need that view's data source.
			if (!_contextToken.Context.Facets.TryGetValue(facetKey, out facet) || !facet.Type.FacetViews.TryGetValue("PersonalizedDiagram", out facetView)) { throw new ArgumentException(string.Concat("The facet '", facetKey, " was not found'. (", "__scopefilteredentities".Substring(2), ")")); }
			var ct = ContextToken.CreateContextToken(facet, _contextToken.Context, null, _contextToken.User, facetView);
			// The proxy is looked up by the entity's OriginKey inside the newly created facet
			// context, not the interpreter's current one.
			var theProxy = ct.FacetView.DataSource.GetProxy(ct, entity.OriginKey);
			// A missing proxy is logged as an error and yields null instead of an exception, so
			// scripts must handle a null result.
			if (theProxy == null)
			{
				LogEvent(TraceEventType.Error, EventClass.General, Resources.Message_ErrorInExpression, "__scopefilteredentities", "The proxy with id " + entity.OriginKey + " was not found in facet view 'PersonalizedDiagram' in facet '" + facetKey + "'. (__scopefilteredentities)");
				return null;
			}
			// The sorter works on the diagram mapped to the proxy. Its FinalSortPositions map each
			// defining shape to its sort position.
			var sorter = new DiagramShapesSorter(theProxy.GetMappedDiagram(), true);
			var ordered = ct.FacetView.DataSource.GetContentProxies(ct, theProxy).OrderBy(x => x.DefiningShape, sorter);
			var zIndexes = sorter.FinalSortPositions;
			// An empty position map gives an empty ArrayList. Otherwise the data source filters
			// the content proxies, they are ordered by the position of their defining shape, and
			// each shape is wrapped in an InterpreterShape together with that position.
			return zIndexes.IsEmpty() ? new ArrayList() : ct.FacetView.DataSource.Filter(ordered, ct).OrderBy(x => zIndexes[x.DefiningShape]).Select(x => x.DefiningShape).Select(x => new InterpreterShape(x, zIndexes[x])).ToArrayList();
		}
		#endregion scope

		#region shape

		#region shapeitem attribute functions
		/// <summary>
		/// Returns the item behind a shape; the only argument must be an IShape.
		/// </summary>
		private Object __shapeitem(Object[] parameterValues)
		{
			if (parameterValues.Length != 1) { throw new ArgumentException(string.Concat("The number of arguments must be 1. (", "__shapeitem".Substring(2), ")")); }
			IShape shape = parameterValues[0] as IShape;
			if (shape == null) { throw new ArgumentException(string.Concat("First parameter is null or can't be converted to IShape. (", "__shapeitem".Substring(2), ")")); }
			return shape.Item;
		}
		#endregion shapeitem attribute functions

		#region entityfactsheet attribute functions
		/// <summary>
		/// Builds the shape sets for a fact sheet. Its first argument is a shape, item or diagram,
		/// and it is resolved to a center shape, a sub-process diagram and an association diagram.
		/// The second argument is a list of evaluation entries, and each entry contributes one item
		/// type and one list of matching shapes.
		/// </summary>
		private Object __entityfactsheetdata(Object[] parameterValues)
		{
			if (parameterValues.Length != 2) { throw new ArgumentException(string.Concat("The number of arguments must be 2. (", "__entityfactsheetdata".Substring(2), ")")); }
			IShape shape = parameterValues[0] as IShape;
			IItem item = parameterValues[0] as IItem;
			IDiagram diagram = parameterValues[0] as IDiagram;
			// The first argument is tried as each of the three types. It is rejected only if it
			// matches none of them, and the message names its runtime type.
			if (shape == null && item == null && diagram == null) { throw new ArgumentException(string.Concat("First parameter ", parameterValues[0] == null ? "is null" : "'" + parameterValues[0].GetType().Name + "' can't be converted to IShape, IItem or IDiagram", ". (", "__entityfactsheetdata".Substring(2), ")")); }

			bool diagramIsSubProcessDiagram = false;
			IDiagram subProcessDiagram = null;
			IDiagram associationDiagram = null;
			// There are three cases: a shape is used as it is, while an item or a diagram is
			// mapped to the center shape of its association diagram. Only the shape case leaves
			// diagramIsSubProcessDiagram false.
			if (shape != null || item != null)
			{
				if (shape != null)
				{
					diagramIsSubProcessDiagram = false;
					// For a shape, the child diagram serves as the sub-process diagram, and its
					// association diagram is preferred.
					subProcessDiagram = shape.GetChildDiagram(null, _contextToken);

					if (subProcessDiagram != null)
					{
						associationDiagram = subProcessDiagram.GetAssociationDiagram();
					}

					// When no association diagram comes from the child diagram, the shape's own
					// association diagram is used after a warning. It may still be null, and the
					// corona evaluation below then skips the diagram-wide lookup.
					if (associationDiagram == null)
					{
						LogEvent(TraceEventType.Warning, EventClass.General, "{0}", "Determination of association diagram for a shape might return the wrong association diagram, because no variant/version information are provided to select the requested association diagram for the shape from a potential selection of association diagrams. (" + "__entityfactsheetdata".Substring(2) + ")");
						associationDiagram = shape.GetAssociationDiagram();
					}
				}
				else
				{
					diagramIsSubProcessDiagram = true;

					// determine shape-related, i.e. main or sub, process diagram from indicated item
					var candidates = item.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().Where(d => d.Type.Equals("MTX_SUB_PROCESS"));
					if (candidates.Count() > 1) { LogEvent(TraceEventType.Warning, EventClass.General, "{0}", "Determination of sub process diagram for indicated item provides multiple candidates, utilize first candidate. (" + "__entityfactsheetdata".Substring(2) + ")"); }
					subProcessDiagram = candidates.FirstOrDefault();
					// Without any sub-process candidate, the first remaining linked diagram of any
					// other type is used instead.
					if (subProcessDiagram == null) { subProcessDiagram = item.GetLinkedDiagrams().ExcludeAssociationDiagrams().ExcludeReleaseCycleDiagrams().FirstOrDefault(); }

					// determine association diagram from indicated item
					LogEvent(TraceEventType.Warning, EventClass.General, "{0}", "Determination of association diagram for an item might return the wrong association diagram, because no variant/version information are provided to select the requested association diagram for the item from a potential selection of association diagrams. (" + "__entityfactsheetdata".Substring(2) + ")");
					associationDiagram = item.GetAssociationDiagram();
					if (associationDiagram != null)
					{
						// The center shape of the item's association diagram becomes the shape
						// that the corona evaluation starts from.
						shape = associationDiagram.GetCenterShape();
					}
					else
					{
						throw new ArgumentException("Unable to determine any valid association diagram for indicated item. (" + "__entityfactsheetdata".Substring(2) + ")");
					}
				}
			}
			else
			{
				diagramIsSubProcessDiagram = true;

				// determine shape-related, i.e. main or sub, process diagram from indicated diagram
				subProcessDiagram = diagram;
				// A diagram argument must be a main or sub-process diagram; any other type is
				// rejected before its association diagram is looked up.
				if (subProcessDiagram != null && subProcessDiagram.Type != "MTX_MAIN_PROCESS" && subProcessDiagram.Type != "MTX_SUB_PROCESS") { throw new ArgumentException(string.Concat("First parameter '", parameterValues[0].GetType().Name + "' must be of type 'MTX_MAIN_PROCESS', 'MTX_SUB_PROCESS'. (", "__entityfactsheetdata".Substring(2), ")")); }

				// determine association diagram from indicated diagram
				associationDiagram = diagram.GetAssociationDiagram();
				if (associationDiagram != null)
				{
					shape = associationDiagram.GetCenterShape();
				}
				else
				{
					throw new ArgumentException("Unable to determine any valid association diagram for indicated diagram. (" + "__entityfactsheetdata".Substring(2) + ")");
				}
			}

			// The second argument must be an ArrayList whose elements are ArrayLists of at least
			// three strings: an item type, a mode of "C"/"Corona" or "F"/"Flow", and one or more
			// shape selectors.
			var skipParameterList = parameterValues[1] as ArrayList;
			if (skipParameterList == null) { throw new ArgumentException(string.Concat("Second parameter ", parameterValues[1] == null ? "is null" : "'" + parameterValues[1].GetType().Name + "' can't be converted to ArrayList", ". (", "__entityfactsheetdata".Substring(2), ")")); }

			// The result is a two-element list: the item types, and in the same order one list of
			// shape lists per item type. For example, entries [["A","C","S1","S2;K"]] give [["A"],
			// [[shapes for S1, shapes for S2 via K]]].
			var result = new ArrayList();
			var evaluationItemTypes = new ArrayList();
			var evaluationShapeTypes = new ArrayList();
			result.Add(evaluationItemTypes);
			result.Add(evaluationShapeTypes);
			foreach (Object item1 in skipParameterList)
			{
				ArrayList evaluationParameterList = item1 as ArrayList;
				if (evaluationParameterList == null) { throw new ArgumentException(string.Concat("Element of second parameter is null or can't be converted to ArrayList. (", "__entityfactsheetdata".Substring(2), ")")); }
				if (evaluationParameterList.Count < 3) { throw new ArgumentException(string.Concat("Element of second parameter must contain at least three sub-elements. (", "__entityfactsheetdata".Substring(2), ")")); }
				string evaluationItemType = evaluationParameterList[0] as String;
				if (evaluationItemType == null) { throw new ArgumentException(string.Concat("First sub-element of element of second parameter is null or can't be converted to string. (", "__entityfactsheetdata".Substring(2), ")")); }
				// The mode match is case-sensitive; any value other than the four accepted
				// spellings, null included, throws.
				bool resultIsCorona = true;
				switch (evaluationParameterList[1] as String)
				{
					case "Corona": case "C": resultIsCorona = true; break;
					case "Flow": case "F": resultIsCorona = false; break;
					default: throw new ArgumentException(string.Concat("Second sub-element of element of second parameter is null or can't be converted to string or contains invalid value (must be C[orona] or F[low]). (", "__subprocessshapeevaluateddata".Substring(2), ")"));
				}
				evaluationItemTypes.Add(evaluationItemType);
				var evaluationShapesForCurrentItemType = new ArrayList();
				evaluationShapeTypes.Add(evaluationShapesForCurrentItemType);
				// Every sub-element from index 2 on is a selector and adds its own shape list, so
				// several selectors for one item type give several lists.
				for (int i = 2; i < evaluationParameterList.Count; ++i)
				{
					var resultElement = evaluationParameterList[i] as String;
					if (resultElement == null) { throw new ArgumentException(string.Concat("Subsequent sub-element of element of second parameter is null or can't be converted to string. (", "__entityfactsheetdata".Substring(2), ")")); }
					// A selector is "shapeType" or "shapeType;connectionType", with both parts
					// trimmed. For example, " S ; K " gives shape type "S" and connection type
					// "K", and "S" gives a null connection type, which ignores connection types.
					var splitResultElement = resultElement.Split(';');
					var shapeType = splitResultElement[0].Trim();
					var cxnType = splitResultElement.Length > 1 ? splitResultElement[1].Trim() : null;
					IEnumerable<IShape> resultPreliminarySelection = Enumerable.Empty<IShape>();
					if (resultIsCorona)  // set of shapes for current iteration is *** corona(e)
					{
						// The corona walks two steps in the same direction from the center shape.
						// It goes to its source or target shapes, keeps those whose item type
						// matches the connection type when one is given, and then takes their
						// sources or targets of the requested shape type.
						resultPreliminarySelection = resultPreliminarySelection.Union(shape.GetSourceShapes().Select(s => new { s, sources = s.GetSourceShapes() }).Union(shape.GetTargetShapes().Select(s => new { s, sources = s.GetTargetShapes() }))
							    .Where(t => cxnType == null/*ignore any connection type*/ || t.s.Item.Type == cxnType)
							    .SelectMany(t => t.sources)
								.Where(cor => cor.Type == shapeType));
						// All shapes of the requested type on the association diagram are added to
						// the corona as well.
						if (associationDiagram != null)
						{
							resultPreliminarySelection = resultPreliminarySelection.Union(associationDiagram.GetShapes(shapeType));
						}
					}
					else  // set of shapes for current iteration is *** (this) process involvement or behavior
					{
						// Flow mode is accepted only when the first argument was a shape; for an
						// item or diagram this throws. The selected shapes are those of the
						// requested type on the sub-process diagram.
						if (diagramIsSubProcessDiagram) { throw new ArgumentException("Unable to determine any valid  association diagram for indicated item. (" + "__entityfactsheetdata".Substring(2) + ")"); }
						if (subProcessDiagram != null) { resultPreliminarySelection = resultPreliminarySelection.Union(subProcessDiagram.GetShapes(shapeType)); }
					}
					if (cxnType != null)
					{
						// With a connection type, each selected shape must have at least one
						// source or target shape whose item type equals it, whichever mode
						// produced the selection.
						resultPreliminarySelection = resultPreliminarySelection.Where(s => s.GetSourceShapes().Any(cs => cs.Item.Type == cxnType) || s.GetTargetShapes().Any(cs => cs.Item.Type == cxnType));
					}
					// Union removes duplicates with default equality, and this final Distinct uses
					// the shape comparer, so equivalent shapes reached by several paths appear
					// once.
					resultPreliminarySelection = resultPreliminarySelection.Distinct(new EvaluatedDiagramContentShapeEqualityComparer());
					evaluationShapesForCurrentItemType.AddRange(resultPreliminarySelection.ToList());
				}
			}
			return result;
		}
		#endregion entityfactsheet attribute functions
		#endregion shape

		#region trace functions
		/// <summary>
		/// Writes a message to the event log at a level chosen by its first argument and returns
		/// the message, so the call can also be used as a value.
		/// </summary>
		private Object __trace(object[] parameterValues)
		{
			//expect at least 2 parameters (type, message, parameters)
			if (parameterValues.Length < 2) { throw new ArgumentException(string.Concat("The number of arguments must be at least 2. (", "__trace".Substring(2), ")")); }
			// Both the level and the message go through ToString, so a null first or second
			// argument throws a NullReferenceException and not an ArgumentException.
			string type = parameterValues[0].ToString();
			string message = parameterValues[1].ToString();
			// The <ocb> and <ccb> markers stand for literal braces. They are replaced, and
			// string.Format is applied only when format arguments follow. For example,
			// "n=<ocb>0<ccb>" with argument 5 gives "n=5", while the same text with no arguments
			// stays unchanged.
			if (parameterValues.Length > 2)
			{
				Object[] parms = new Object[parameterValues.Length - 2];
				Array.Copy(parameterValues, 2, parms, 0, parameterValues.Length - 2);
				message = message.Replace("<ocb>", "{").Replace("<ccb>", "}");
				message = string.Format(message, parms);
			}
			// A level name that matches no case keeps the Verbose default and is still logged.
			TraceEventType tempVar = TraceEventType.Verbose;
			// Level names are compared in lower case, so "WARN" and "warn" select the same level.
			// Critical names map to Error.
			switch (type.ToLower())
			{
				// The quiet names return the formatted message without logging it.
				case "q":
				case "quiet":
				case "supress":
				case "no_output":
					return message;
				case "v":
				case "verb":
				case "verbose":
				case "debug":
				case "trace":
					tempVar = TraceEventType.Verbose;
					break;
				case "i":
				case "info":
				case "inform":
				case "information":
					tempVar = TraceEventType.Information;
					break;
				case "w":
				case "warn":
				case "warning":
					tempVar = TraceEventType.Warning;
					break;
				case "e":
				case "err":
				case "error":
				case "c":
				case "crit":
				case "critical":
					tempVar = TraceEventType.Error;
					break;
			}
			LogEvent(tempVar, 0, "{0}", message);
			return message;
		}
		#endregion trace functions

		#region control functions
		#region when functions

		#region when block
		/// <summary>
		/// Opens a when branch inside the Choose on top of the block stack. The first true
		/// condition, when no earlier branch matched and the enclosing content is not skipped,
		/// enables output and parsing, and all later branches are suppressed.
		/// </summary>
		private void __when(Object[] parameterValues, int callDepth, ref bool suppressOutput, ref bool suppressParsing)
		{
			// The branch is accepted only at call depth 0 and only when the top block is a Choose;
			// anything else throws InvalidOperationException.
			if (callDepth > 0) { throw new InvalidOperationException(); }
			if (parameterValues.Length != 1) { throw new ArgumentException("The number of arguments must be 1."); }
			Choose ifBlock = _blockStack.Peek() as Choose;
			if (ifBlock == null) { throw new InvalidOperationException(); }
			// The condition goes through Convert.ToBoolean, so a null argument counts as false.
			if (Convert.ToBoolean(parameterValues[0]) && !ifBlock.MatchFound && !ifBlock.OuterSkipContent)
			{
				ifBlock.MarkMatchFound();
				// Even in the matching branch, output stays suppressed when the current code block
				// flag is set; only parsing is always enabled.
				suppressOutput = _codeBlock.codeBlock;
				suppressParsing = false;
			}
			else
			{
				suppressOutput = suppressParsing = true;
			}
			// The pushed When records whether its content is skipped, and the running counter
			// gives each when statement its own number.
			_blockStack.Push(new When(suppressParsing, CountWhenStatements++));
		}

		/// <summary>
		/// Closes a when branch: it pops the When and restores the suppression flags from the
		/// Choose beneath it.
		/// </summary>
		private void __whenend(int callDepth, ref bool suppressOutput, ref bool suppressParsing)
		{
			if (callDepth > 0) { throw new InvalidOperationException(); }
			var block = _blockStack.Pop();
			// An unbalanced block stack, where the top is not a When, throws with a message naming
			// the expected and actual block.
			if (!(block is When)) { throw new InvalidOperationException(GetInvalidStackMessage("whenend", "when", block)); }
			suppressParsing = _blockStack.Peek().SkipContent;  // '_blockStack.Push' has yet not be performed
			suppressOutput = suppressParsing || _codeBlock.codeBlock;  // suppressing outer parsing implies suppressing output in the current context; the current context can be of type 'else' or 'otherwise' or 'switch'
		}
		#endregion when block

		#region shared method

		/// <summary>
		/// Retrieves a collection of distinct <see cref="ProxyBase" /> objects, representing the root path of the 
		/// proxy of the specified <paramref name="entity" /> with regard to the facet view that applies to the entity.
		/// </summary>
		/// <param name="entity">Specifies the entity.</param>
		/// <returns>
		/// The proxies of the root path, the proxy alone if no data source is available, or an empty collection.
		/// </returns>
		private IEnumerable<ProxyBase> EntityRootPathElements(IEntity entity)
		{
			var facet = _contextToken?.Context?.Rules?.DetermineFacet(entity);
			// The facet type's hierarchical view is preferred, and its default view is used only
			// when there is none.
			var detailOrDefaultFacetView = facet?.Type?.HierarchicalView ?? facet?.Type?.DefaultView;
			var dataSource = detailOrDefaultFacetView?.DataSource;
			if (facet != null && detailOrDefaultFacetView != null)
			{
				// The local context token carries the entity's own facet and chosen view but keeps
				// the current context, role and user.
				var localContextToken = new ContextToken(_contextToken?.Context, _contextToken.Role, _contextToken.User, facet, detailOrDefaultFacetView);
				ProxyBase theProxy = dataSource.GetProxy(localContextToken, entity.OriginKey);
				// The result is the data source's root path when a proxy exists, and an empty
				// array when it does not.
				return dataSource != null && theProxy != null ? dataSource.GetRootPath(localContextToken, theProxy) : theProxy != null ? new[] { theProxy } : new ProxyBase[] { };
			}
			return new ProxyBase[] { };
		}

		/// <summary>
		/// Determines whether the specified <paramref name="attributeType" /> is allowed at the <paramref name="entity" />. 
		/// This method can be marked as legacy (<paramref name="testLegacyByMethod" />) where the the allowance is determined 
		/// through the <see cref="IMethod" />, or not where the determination is based on a facet.
		/// </summary>
		/// <param name="entity">Specifies the entity.</param>
		/// <param name="attributeType">Specifies the attribute type.</param>
		/// <param name="testLegacyByMethod">Specifies whether to perform the determination legacy by a method (<c>true</c>) 
		/// or on the basis of a proxie's facet (<c>false</c>).</param>
		/// <param name="method">Specifies the method.</param>
		/// <returns>
		/// <c>true</c> if the specified attribute type is allowed at the entity; otherwise, <c>false</c>.
		/// </returns>
		private bool IsAttributeTypeAllowed(IEntity entity, string attributeType, bool testLegacyByMethod, IMethod method = null)
		{
			// A null entity is never allowed, whichever check is requested.
			if (entity == null) { return false; }

			if (testLegacyByMethod)
			{
				return IsAttributeTypeAllowedLegacy(entity, attributeType, method);
			}

			// Without a legacy method, the answer comes from the properties that the entity's
			// Detail facet view exposes for the current role.
			var proxy = ProxyBase.Get(_contextToken.Context, entity, null);
			FacetView detailFacetView = null;
			// No proxy, or no "Detail" view on its facet type, means the attribute type is treated
			// as not allowed.
			if (proxy == null || !proxy.FacetType?.FacetViews.TryGetValue("Detail", out detailFacetView) == true || detailFacetView == null) { return false; }
			var localContextToken = _contextToken;

			// When the context knows a facet under the proxy's facet type name, the token switches
			// to that facet and its Detail view while keeping the current filters; otherwise the
			// current token is used.
			_contextToken.Context.Facets.TryGetValue(proxy.FacetType?.Name, out var localFacet);
			if (localFacet != null)
			{
				localContextToken = new ContextToken(_contextToken.Context, _contextToken.Role, _contextToken.User, localFacet, localFacet.Type.FacetViews["Detail"], _contextToken.Filters);
			}

			// Viewers are filtered as "viewer" and every other role as "editor". The attribute
			// type is allowed if any returned property has an attribute type whose key equals it
			// exactly, in ordinal comparison.
			return detailFacetView.DataSource.GetProperties(ContextToken.CreateContextTokenWithExtendedFilters(localContextToken, proxy, _contextToken.Role == Role.Viewer ? "viewer" : "editor")).Any(p => String.Equals(p.GetAttributeType(_contextToken.Context)?.Key, attributeType, StringComparison.Ordinal));
		}

		/// <summary>
		/// Determines whether the specified <paramref name="attributeType" /> is allowed at the <paramref name="entity" />. 
		/// This method can be marked as legacy (<paramref name="testLegacyByMethod" />) where the the allowance is determined 
		/// through the <see cref="IMethod" />, or not where the determination is based on a facet.
		/// </summary>
		/// <param name="entity">Specifies the entity.</param>
		/// <param name="attributeType">Specifies the attribute type.</param>
		/// <param name="method">Specifies the method that shall be used to determine the allowance. If this object equals 
		/// <c>null</c> the method determines the parent method in the entities storage (see <see cref="IStorable.Storage" />.</param>
		/// <returns>
		/// <c>true</c> if the specified attribute type is allowed at the entity; otherwise, <c>false</c>.
		/// </returns>
		private bool IsAttributeTypeAllowedLegacy(IEntity entity, string attributeType, IMethod method = null)
		{
			// Without an explicit method, the method is taken from the application layer storage
			// of the entity's storage; if that also gives none, nothing is allowed.
			if (method == null)
			{
				method = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
			}

			if (method == null)
			{
				return false;
			}

			// Attribute types with the "application/" prefix are allowed for every entity once a
			// method exists, without consulting the entity type.
			if (attributeType.StartsWith("application/", StringComparison.Ordinal))
			{
				return true;
			}

			// The entity type is resolved by the method, and the attribute type must be one of its
			// attribute type keys.
			var entityType = method.FindEntityType(entity);

			return entityType != null && entityType.AttributeTypes.ContainsKey(attributeType);
		}
		#endregion shared method
		#endregion when functions

		#region otherwise block
		/// <summary>
		/// Opens the otherwise branch of the Choose on top of the block stack. It takes effect only
		/// when no when branch matched and the enclosing content is not skipped, and whenend closes
		/// it like a when.
		/// </summary>
		private void __otherwise(int callDepth, ref bool suppressOutput, ref bool suppressParsing)
		{
			if (callDepth > 0) { throw new InvalidOperationException(); }
			Choose ifBlock = _blockStack.Peek() as Choose;
			if (ifBlock == null) { throw new InvalidOperationException(); }
			if (!ifBlock.MatchFound && !ifBlock.OuterSkipContent)
			{
				ifBlock.MarkMatchFound();
				suppressOutput = _codeBlock.codeBlock;
				suppressParsing = false;
			}
			else
			{
				suppressOutput = suppressParsing = true;
			}
			// The pushed Otherwise records whether its content is skipped and gets its own number
			// from the otherwise counter.
			_blockStack.Push(new Otherwise(suppressParsing, CountOtherwiseStatements++));
		}

		#endregion otherwise block
		#endregion control functions
		#endregion private methods
	}
}
