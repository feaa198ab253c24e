/*
 * Implements script functions for the interpreter that walk the links between diagrams and items,
 * group and sort shapes, pick an entity's last version, and build permalinks, the logo image and
 * the title. Each function takes the script arguments as an object array, checks how many there
 * are and their types, and throws ArgumentException naming itself without its two-character
 * prefix. Numbers arrive as float, and lists arrive as ArrayList. The next-level hierarchy
 * function chains __entitytype, __graphnodesort and __linkeddiagrams, while __getsuperiordiagrams
 * calls itself with a guard list. Most diagram and item results pass through Filter with the facet
 * access predicate for _contextToken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.Rendering;

namespace Evvitor.Plugin.Document.Scapi
{
    public sealed partial class Interpreter
    {
        /// <summary>
        /// Expands one level of a process hierarchy. Input is a list of [diagram, level-string]
        /// pairs, a float level for the new children, and an optional parent list. For each diagram
        /// not yet expanded, its sorted shapes yield process or function items, and their linked
        /// diagrams are appended at the new level. Example: input [[A,"1"]], level 2.0, empty
        /// parents, with A holding an OT_FUNC shape linked to B, returns [[A,"1"],[B,"2"]], and the
        /// parent list becomes [A].
        /// </summary>
        private object __getstandardprocesshierarchy_nextlevel(object[] parameterValues)
        {
            if (parameterValues == null)
            {
                throw new ArgumentNullException(nameof(parameterValues));
            }

            if (parameterValues.Length < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(parameterValues));
            }

            var shapeInfoList = parameterValues[0] as ArrayList;
            if (shapeInfoList == null)
            {
                throw new ArgumentNullException($"{nameof(parameterValues)}[0]");
            }

            var originLevel = parameterValues[1];
            if (!(originLevel is float))
            {
                throw new ArgumentException($"{nameof(parameterValues)}[1]");
            }

            // Casting to int truncates the float, so 2.7 becomes level 2.
            var level = (int)(float)originLevel;
            var parentShapeList = parameterValues.Length > 2 ? parameterValues[2] as ArrayList : null;
            // Each entry must be an ArrayList whose first element is a diagram and whose second is
            // a numeric string, because int.Parse throws FormatException on anything else.
            var anydgminfolist = shapeInfoList.AsEnumerable<ArrayList>().Select(entry => new Tuple<IDiagram, int>(entry[0] as IDiagram, int.Parse(entry[1] as string))).ToList();
            var parentList = new List<IDiagram>();
            if (parentShapeList != null)
            {
                parentList.AddRange(parentShapeList.AsEnumerable<IDiagram>());
            }

            // This list builds the result in order: each input entry first, then the children
            // found while that entry is expanded. Tuple equality compares both the diagram and the
            // level, so one diagram can appear twice with different levels.
            var removelist = new List<Tuple<IDiagram, int>>();
            foreach (var dgminfo in anydgminfolist)
            {
                if (!removelist.Contains(dgminfo))
                {
                    removelist.Add(dgminfo);
                }

                var dgm = dgminfo.Item1;
                // The parent list holds diagrams already expanded, in this call or in earlier
                // calls, so their children are not collected again. This is what stops cycles of
                // linked diagrams.
                if (!parentList.Contains(dgm))
                {
                    // Diagrams of these two types are neither expanded nor added to the parent
                    // list.
                    if (__entitytype(new object[] { dgm }) as string != "MTX_RELEASE_CYCLE_STATE" && __entitytype(new object[] { dgm }) as string != "MT_FUNC_ALLOC_DGM")
                    {
                        // Sorting with recursion enabled puts children in layout order, and
                        // interface shapes are skipped. Only items of the five listed types
                        // contribute their linked diagrams, and null links are dropped.
                        foreach (var childdgm in
                            (__graphnodesort(new object[] { dgm, true }) as ArrayList).AsEnumerable<IShape>()
                                .Where(shapekandidate => !ShapeUtility.IsInterfaceShape(shapekandidate))
                                .Select(shapekandidate => shapekandidate.Item)
                                .Where(candidateItem =>
                                    CommonUtility.In((__entitytype(new object[] { candidateItem }) as string), "OTX_MAIN_PROCESS",
                                        "OTX_SCENARIO_VERSION_CONTAINER", "OTX_VERSION_CONTAINER",
                                        "OTX_SUB_PROCESS", "OT_FUNC"))
                                .SelectMany(candidateItem =>
                                    (__linkeddiagrams(new object[] { candidateItem }) as ArrayList).AsEnumerable<IDiagram>())
                                .Where(dgm1 => dgm1 != null))
                        {
                            // A child that is already an expanded parent is skipped, so a back
                            // link to an ancestor does not add it again at a deeper level.
                            if (parentList.Contains(childdgm))
                            {
                                continue;
                            }

                            if (__entitytype(new object[] { childdgm }) as string != "MTX_RELEASE_CYCLE_STATE" && __entitytype(new object[] { childdgm }) as string != "MT_FUNC_ALLOC_DGM")
                            {
                                var newmem = new Tuple<IDiagram, int>(childdgm, level);
                                if (!removelist.Contains(newmem))
                                {
                                    removelist.Add(newmem);
                                }
                            }
                        }

                        // The diagram is marked as expanded only after its children are collected,
                        // and only when its type passed the filter above.
                        if (!parentList.Contains(dgm))
                        {
                            parentList.Add(dgm);
                        }
                    }
                }
            }

            // Copies the collected entries back into the tuple list, keeping the first occurrence
            // of each diagram-level pair.
            anydgminfolist.Clear();
            removelist.ForEach(info =>
            {
                if (!anydgminfolist.Contains(info))
                {
                    anydgminfolist.Add(info);
                }
            });
            // The caller's parent list is rewritten in place, so the expanded set carries over to
            // the call for the next level.
            if (parentShapeList != null)
            {
                parentShapeList.Clear();
                parentShapeList.AddRange(parentList);
            }

            // Levels are turned back into strings so the result has the same form as the input and
            // can be passed straight back in for the following level.
            return
                new ArrayList(anydgminfolist
                    .Select(
                        tuple => new ArrayList {tuple.Item1, tuple.Item2.ToString()}).ToList());
        }

        /// <summary>
        /// Climbs from a diagram to the diagrams above it. For each item linked to the diagram,
        /// every structure-building, non-interface shape of that item leads to the shape's own
        /// diagram, which is searched the same way. The types argument may be a list or one type
        /// string. Results of higher levels come first, and the diagram itself is added last when
        /// its type is listed. Example: C is reached from an item shape in B, and B from one in A.
        /// With all three types listed, the result is [A, B, C].
        /// </summary>
        private object __getsuperiordiagrams(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 3)
            {
                throw new ArgumentException(
                    "The number of arguments must be between 1 and 3. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var diagram = parameterValues[0] as IDiagram;
            if (diagram == null)
            {
                throw new ArgumentException(
                    "First parameter is null or can't be converted to " + nameof(IDiagram) + ". (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            ArrayList types = null;
            string type = null;
            if (parameterValues.Length >= 2)
            {
                types = parameterValues[1] as ArrayList;
                if (types == null)
                {
                    type = parameterValues[1] as string;
                    if (string.IsNullOrEmpty(type))
                    {
                        throw new ArgumentException(
                            "Second parameter is null or can't be converted to ArrayList or string. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
                    }

                    types = new ArrayList();
                    types.Add(type);
                }
            }

            // Each call copies the caller's guard and adds its own diagram, so the guard holds
            // only the current path. A cycle ends the recursion, but a diagram reached by two
            // separate paths is visited, and returned, twice.
            var recursionGuard = new ArrayList();
            if (parameterValues.Length == 3)
            {
                var passedRecursionGuard = parameterValues[2] as ArrayList;
                if (passedRecursionGuard != null)
                {
                    recursionGuard.AddRange(passedRecursionGuard);
                }
            }

            recursionGuard.Add(diagram);

            var superiorDiagrams = new ArrayList();

            foreach (var item in diagram.GetLinkedItems())
            {
                foreach (var shape in item.GetShapes())
                {
                    if (shape.IsStructureBuilding() && !INTERFACESHAPETYPES.Contains(shape.Type) &&
                        !recursionGuard.Contains(shape.Diagram))
                    {
                        superiorDiagrams.AddRange(
                            __getsuperiordiagrams(new object[] {shape.Diagram, types, recursionGuard}) as ArrayList);
                    }
                }
            }

            // A null types list makes this comparison false, so the diagram is then not added.
            if (types?.Contains(diagram.Type) == true)
            {
                superiorDiagrams.Add(diagram);
            }

            // Diagrams the current context cannot access are removed at every level of the
            // recursion.
            return Filter(superiorDiagrams.AsEnumerable<IDiagram>(), GetFacetElementProxyCanAccessPredicate<IDiagram>(),
                _contextToken);
        }

        /// <summary>
        /// Groups entities by the value of one attribute. The result is a list of [value,
        /// [entities]] pairs, with values in the order they are first seen. Example: s1="A",
        /// s2="B", s3="A" gives [["A",[s1,s3]],["B",[s2]]]. __attribute is called again for each
        /// entity in each group, so the cost is groups × entities calls.
        /// </summary>
        private object __groupbyattribute(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 2)
            {
                throw new ArgumentException(
                    "The number of arguments must be 1 or 2. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var shapeList = parameterValues[0] as ArrayList;
            if (shapeList == null)
            {
                throw new ArgumentException(
                    "First parameter is null or can't be converted to ArrayList. (" +
                    MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var attributeName = parameterValues[1] as string;
            if (string.IsNullOrEmpty(attributeName))
            {
                throw new ArgumentException(
                    "Second parameter is null or can't be converted to string. (" +
                    MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var groupList = new ArrayList();
            var groupValues = new ArrayList();
            // The foreach casts every element to IEntity and throws InvalidCastException on any
            // other element. Values are deduplicated with ArrayList.Contains, which uses Equals.
            foreach (IEntity shape in shapeList)
            {
                var value = __attribute(new object[] {shape, attributeName});
                if (!groupValues.Contains(value))
                {
                    groupValues.Add(value);
                }
            }

            foreach (var groupValue in groupValues)
            {
                var group = new ArrayList();
                var itemGroup = new ArrayList();
                itemGroup.Add(groupValue);
                itemGroup.Add(group);
                foreach (IEntity shape in shapeList)
                {
                    // A null group value is matched separately because Equals cannot be called on
                    // null. All entities without a value form one group.
                    if (groupValue == null)
                    {
                        if (__attribute(new object[] {shape, attributeName}) == null)
                        {
                            group.Add(shape);
                        }
                    }
                    else
                    {
                        if (groupValue
                            .Equals(__attribute(new object[] {shape, attributeName})))
                        {
                            group.Add(shape);
                        }
                    }
                }

                groupList.Add(itemGroup);
            }

            return groupList;
        }

        /// <summary>
        /// Returns a version of the entity chosen by the release behaviour. With one argument it
        /// returns the last version that is in process or released. With a second argument of true
        /// it returns the last version for the user's role, but only if that version is not
        /// released. With false it returns the last released version, or null.
        /// </summary>
        private object __lastversionentity(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 2)
            {
                throw new ArgumentException(
                    "The number of arguments must be 1 or 2. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var entity = parameterValues[0] as IEntity;
            if (entity == null)
            {
                throw new ArgumentException(
                    "First parameter is null or can't be converted to " + nameof(IEntity) + ". (" +
                    MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            // Each level of the context chain may be null. Any null here ends the call with an
            // exception rather than a null result.
            var releaseBehaviour = _contextToken?.Context?.Behaviours?.ReleaseBehaviour;
            if (releaseBehaviour == null)
            {
                throw new ArgumentException(
                    "Unable to determine release behavior. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            IEntity returnValue = null;

            if (parameterValues.Length == 1)
            {
                returnValue = releaseBehaviour.GetLastVersionEntity(entity, _contextToken,
                    LastVersionStrategy.LastInProcessOrReleased);
            }
            else if (Convert.ToBoolean(parameterValues[1]))
            {
                returnValue = releaseBehaviour.GetLastVersionEntity(entity, _contextToken.Role, _contextToken.User, LastVersionStrategy.DetectFromRole, false);

                if (releaseBehaviour.IsInStateCategoryReleased(returnValue))
                {
                    returnValue = null;
                }
            }
            else
            {
                returnValue = releaseBehaviour.GetLastVersionEntity(entity, _contextToken.Role, _contextToken.User, LastVersionStrategy.Released, false);

                if (!releaseBehaviour.IsInStateCategoryReleased(returnValue))
                {
                    returnValue = null;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Returns an item's shapes. When a diagram is passed, only that diagram's shapes whose
        /// ItemKey equals the item's primary key are returned. Otherwise the item's shapes in all
        /// diagrams are returned. A second argument that is not a diagram counts as absent.
        /// </summary>
        private object __itemshapes(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 2)
            {
                throw new ArgumentException(
                    "The number of arguments must be 1 or 2. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var item = parameterValues[0] as IItem;
            if (item == null)
            {
                throw new ArgumentException(
                    "First parameter is null or can't be converted to " + nameof(IItem) + ". (" +
                    MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var diagram = parameterValues.Length > 1 ? parameterValues[1] as IDiagram : null;

            if (diagram != null)
            {
                var result = new ArrayList();
                foreach (IShape shape in diagram.GetShapes())
                {
                    if (item.PrimaryKey.CompareTo(shape.ItemKey) == 0)
                    {
                        result.Add(shape);
                    }
                }

                return result;
            }

            return new ArrayList(item.GetShapes().AsReadOnly());
        }

        /// <summary>
        /// Returns the diagrams linked to an item, each replaced by its layouted form before any
        /// type check. The optional type argument may be a list of types, or a single value that is
        /// compared by its ToString text.
        /// </summary>
        private object __linkeddiagrams(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 2)
            {
                throw new ArgumentException("The number of arguments must be 1 or 2. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var item = parameterValues[0] as IItem;
            if (item == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to " + nameof(IItem) + ". (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            if (parameterValues.Length == 2)
            {
                ArrayList types;
                if (parameterValues[1] is ArrayList)
                {
                    types = parameterValues[1] as ArrayList;
                }
                else
                {
                    types = new ArrayList(new[] { parameterValues[1].ToString() });
                }

                var result = new ArrayList();
                // ArrayList.Contains uses Equals, so type names must match exactly.
                foreach (var dgm in item.GetLinkedDiagrams().Select(d => d.GetLayoutedDiagram(_contextToken)))
                {
                    if (types.Contains(dgm.Type))
                    {
                        result.Add(dgm);
                    }
                }

                return Filter(result.AsEnumerable<IDiagram>(), GetFacetElementProxyCanAccessPredicate<IDiagram>(), _contextToken);
            }

            return Filter(item.GetLinkedDiagrams().Select(d => d.GetLayoutedDiagram(_contextToken)).ToArray(), GetFacetElementProxyCanAccessPredicate<IDiagram>(), _contextToken);
        }

        /// <summary>
        /// Returns the items linked to a diagram, optionally only those whose Type equals the
        /// ToString text of the second argument. This is an ordinal, case-sensitive string
        /// comparison.
        /// </summary>
        private object __linkeditems(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 2)
            {
                throw new ArgumentException("The number of arguments must be 1 or 2. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var diagram = parameterValues[0] as IDiagram;
            if (diagram == null)
            {
                throw new ArgumentException(
                    "First parameter is null or can't be converted to " + nameof(IDiagram) + ". (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            if (parameterValues.Length == 2)
            {
                var result = new ArrayList();
                foreach (var item in diagram.GetLinkedItems())
                {
                    if (item.Type == parameterValues[1].ToString())
                    {
                        result.Add(item);
                    }
                }

                return Filter(result.AsEnumerable<IItem>(), GetFacetElementProxyCanAccessPredicate<IItem>(), _contextToken);
            }

            return Filter(diagram.GetLinkedItems(), GetFacetElementProxyCanAccessPredicate<IItem>(), _contextToken);
        }

        /// <summary>
        /// Sorts shapes by diagram layout. The first argument is a diagram or a list of shapes, the
        /// second is the recursion flag, and a true fourth argument adds ordering by the AT_NAME
        /// attribute. When the method has no persistent layout, each diagram is swapped for its
        /// layouted form, so the sorter sees computed positions.
        /// </summary>
        private object __graphnodesort(object[] parameterValues)
        {
            if (parameterValues.Length > 4)
            {
                throw new ArgumentException("The number of arguments must be 2 to 4. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var shapes = parameterValues[0] as ArrayList;
            var diagram = parameterValues[0] as IDiagram;

            if (shapes == null && diagram == null)
            {
                throw new ArgumentException("First parameter is null or can't be converted to ArrayList or " +
                                            nameof(IDiagram) +
                                            ". (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            Comparison<IShape> orderAct = null;
            // Name ordering uses string.Compare on AT_NAME values, with an empty string when a
            // value is missing. This comparison is passed to DiagramShapesSorter.
            if (parameterValues.Length >= 4 && Convert.ToBoolean(parameterValues[3]))
            {
                orderAct = delegate(IShape left, IShape right)
                {
                    return string.Compare(left.Item.GetAttributeValue("AT_NAME", string.Empty, Culture), right.Item.GetAttributeValue("AT_NAME", string.Empty, Culture));
                };
            }

            IMethod method = null;
            if (diagram != null)
            {
                // The method comes from the diagram's application-layer storage. When no method is
                // found, the diagram keeps its stored layout.
                method = diagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);

                if (method != null && !method.HasPersistentLayout(diagram))
                {
                    diagram = diagram.GetLayoutedDiagram(_contextToken);
                }
            }
            else // if a selection of shapes was passed into the parameter, then the original functionality can't be used; therefore we create a diagram list of layouted diagrams
            {
                // should be O(1)
                var dgmDictionary = new Dictionary<IPrimaryKey, IDiagram>();
                // Keyed by shape primary key, so a shape passed twice ends up once in the sorted
                // result.
                var shapeDictionary = new Dictionary<IPrimaryKey, IShape>();
                var dgmsToLayout = new HashSet<IDiagram>();

                var parameterShapes = shapes.OfType<IShape>();

                if (shapes.Count > 0)
                {
                    // The method is taken from the first shape only, and it then decides the
                    // layout of every diagram in the selection.
                    method = (shapes[0] as IShape).Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
                }

                foreach (IShape shape in parameterShapes)
                {
                    // initialize dictionaries
                    dgmsToLayout.Add(shape.Diagram);
                    // One key is seeded per diagram, and each diagram is layouted once below,
                    // however many of its shapes were passed.
                    dgmDictionary[shape.DiagramKey] = null;
                }

                foreach (IDiagram dgm in dgmsToLayout)
                {
                    if (method != null && !method.HasPersistentLayout(dgm))
                    {
                        dgmDictionary[dgm.PrimaryKey] = dgm.GetLayoutedDiagram(_contextToken);
                    }
                    else
                    {
                        dgmDictionary[dgm.PrimaryKey] = dgm;
                    }
                }

                // Each passed shape is replaced by the shape with the same primary key in the
                // layouted diagram. A shape that is not found there is dropped from the result.
                foreach (IShape shape in parameterShapes)
                {
                    // scans over all shapes in the diagram but should work in this context
                    var updatedShape = dgmDictionary[shape.DiagramKey].GetShapes()
                        .FirstOrDefault(x => x.PrimaryKey.Equals(shape.PrimaryKey));

                    if (updatedShape != null)
                    {
                        shapeDictionary[shape.PrimaryKey] = updatedShape;
                    }
                }

                shapes = new ArrayList(shapeDictionary.Values);
            }

            // if shapes are provided by calling function then get IShapes from array
            // instead of "IDiagram.GetShapes()" (-> order problem solved)
            var result = new List<IShape>(shapes != null
                ? shapes.OfType<IShape>()
                : diagram.GetShapes());

            // need layout to sort shapes
            bool recursion = Convert.ToBoolean(parameterValues[1]);
            if (result.Count > 0)
            {
                // The sorter receives the whole list along with the recursion flag, the
                // persistent-layout flag and the optional name ordering. An empty list is returned
                // unsorted.
                result.Sort(new DiagramShapesSorter(result, recursion, method.HasPersistentLayout(diagram), orderAct));
            }

            return new ArrayList(result);
        }

        /// <summary>
        /// Returns the text before the last backslash, so "C:\dir\a.txt" gives "C:\dir". A path
        /// with no backslash, or with its only backslash at index 0, gives "". Forward slashes are
        /// not treated as separators.
        /// </summary>
        private object __pathdirectory(object[] parameterValues)
        {
            if (parameterValues.Length != 1)
            {
                throw new ArgumentException(
                    "The number of arguments must be 1. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var filePath = parameterValues[0] as string;
            if (filePath == null)
            {
                throw new ArgumentException(
                    "First parameter is null or can't be converted to String. (" +
                    MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            var lastIndex = filePath.LastIndexOf("\\", StringComparison.Ordinal);
            if (lastIndex > 0)
            {
                return filePath.Substring(0, lastIndex);
            }

            return "";
        }

        /// <summary>
        /// Builds an external link to an entity. Helper calls read the entity, its proxy, the link
        /// option and an optional display format from the arguments. The proxy supplies the
        /// permalink URL, and the URL and the display text go to __externallink as a two-element
        /// argument array.
        /// </summary>
        private object __permalink(object[] parameterValues)
        {
            if (parameterValues.Length < 1 || parameterValues.Length > 3)
            {
                throw new ArgumentException(
                    "The number of arguments must be 1, 2, or 3. (" + MethodBase.GetCurrentMethod().Name.Substring(2) + ")");
            }

            // 1. Resolve entity and proxy
            GetPermalinkEntityAndProxy(parameterValues, out var linkEntity, out var linkProxy);
            GetPermalinkOption(parameterValues, out var permalinkOption);
            GetPermalinkDisplayTextFormat(parameterValues, out var displayTextFormat);

            // 2. Local permalink URL.
            var permaLinkTargetUrl = linkProxy.GetPermaLinkUrl(permalinkOption, null);

            // With no format the proxy's name is used. A shape is formatted through a facet view
            // selection built from its diagram's origin key and its own origin key, and any other
            // entity is formatted by its proxy.
            string GetDisplayText(IEntity entity, ProxyBase proxy, string displayTextFormatString)
            {
                if (displayTextFormatString == null)
                {
                    return proxy.Name;
                }
                // When given a shape, interpret the format string as applying to a facet view entity, rather than an underlying proxy.
                if (entity is IShape entityAsShape)
                {
                    return FormatUtility.Format(new FacetViewSelection(this._contextToken, entityAsShape.Diagram.OriginKey, entityAsShape.OriginKey), displayTextFormatString);
                }
                else
                {
                    return proxy.Format(displayTextFormatString);
                }
            }

            var displayText = GetDisplayText(linkEntity, linkProxy, displayTextFormat);
            var result = new object[] { permaLinkTargetUrl, displayText };
            return __externallink(result);
        }

        /// <summary>
        /// Returns the logo image sized for the document. The configured logo file is tried first.
        /// If there is none, or it is empty, the theme's "Logo" file is used, and the theme is
        /// given a fallback that reads the "Logo.png" thumbnail. The size defaults to 500×130. One
        /// float argument sets only the width, and two floats set both sides.
        /// </summary>
        private object __documentlogo(object[] parameterValues)
        {
            var image = new byte[0];
            if (!string.IsNullOrWhiteSpace(this._documentImageLogoLink))
            {
                image = _contextToken.Context.Behaviours.FileSystemBehaviour.Open(this._documentImageLogoLink).ToByteArray();
            }

            // Also covers a missing configured link, which leaves the empty array from the start.
            if (image == null || image.Length == 0)
            {
                image = this._contextToken.Context.Theme.GetFile("Logo", delegate
                {
                    byte[] result;
                    // Returning null lets the theme see that no fallback image exists.
                    if (!this._contextToken.Context.Navigation.TryGetThumbnail("Logo.png", out result))
                    {
                        return null;
                    }
                    return result;
                });
            }

            var logoSizeParameters = new SizeF(500f, 130f);
            // Both sides change only when both arguments are floats. A float width followed by a
            // non-float leaves both defaults in place.
            if (parameterValues.Length == 2)
            {
                object key = parameterValues[0];
                if (key is float)
                {
                    float width = (float)key;
                    key = parameterValues[1];
                    if (key is float)
                    {
                        float height = (float)key;
                        logoSizeParameters.Width = width;
                        logoSizeParameters.Height = height;
                    }
                }
            }

            if (parameterValues.Length == 1)
            {
                object key = parameterValues[0];
                if (key is float)
                {
                    var width = (float)key;
                    logoSizeParameters.Width = width;
                }
            }

            return GetImagePre(image, logoSizeParameters, true);
        }

        /// <summary>
        /// Takes no arguments and returns the title held by the interpreter.
        /// </summary>
        private object __documenttitle()
        {
            return this._documentTitle;
        }
    }
}
