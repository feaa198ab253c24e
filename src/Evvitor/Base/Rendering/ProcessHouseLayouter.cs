/*
 * Arranges a diagram as a set of category shapes, each followed by copies of the shapes found on
 * the diagrams linked to that category's item. The public Layout picks the category shapes:
 * diagram shapes that pass the filter and have a parent proxy in the facet view's data source. It
 * then reuses or creates one shape on this diagram for each eligible shape in those linked
 * diagrams, copying its type, size, z-order, active flag and attributes. The private Layout places
 * the categories one after another, lets LayoutModule place each category's children, can widen or
 * heighten every category to a common size, and then shifts children horizontally by alignment
 * mode. Afterwards new transient shapes are stored and every diagram shape that is neither a
 * category nor a child is deleted.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// An instance holds the settings parsed by its constructor. Because the private Layout
    /// rewrites _categoryLayout, a second call on the same instance can lay out categories in a
    /// different order from the first.
    /// </summary>
    public class ProcessHouseLayouter
    {
        /// <summary>
        /// Category margins as the private Layout reads them: [0] top, [1] bottom, [2] right, [3]
        /// left. [1] and [0] also give the first category's X and Y. The constructor overwrites the
        /// array through an out argument.
        /// </summary>
        private readonly int[] _categoryMargin = new int[4];
        /// <summary>
        /// Category padding as the private Layout reads it: [0] is the horizontal padding, [1] the
        /// vertical padding, and [2] the inset kept free at a category's right edge by the
        /// alignment modes.
        /// </summary>
        private readonly int[] _categoryPadding = new int[4];
        /// <summary>
        /// Holds "Maximum", "Minimum" or a differently cased or padded form of them. Only a
        /// trimmed, case-insensitive "maximum" triggers the category resize pass.
        /// </summary>
        private readonly string _categoryResize;
        /// <summary>
        /// Wraps the caller's filter so that null entities are always rejected and everything else
        /// is accepted when no filter was given. Callers can therefore test "== false" without a
        /// null check.
        /// </summary>
        private readonly Predicate<IEntity> _childrenFilter;
        /// <summary>
        /// Gives access to the data source through FacetView for the parent proxy lookups, and is
        /// passed on to LayoutModule.
        /// </summary>
        private readonly ContextToken _contextToken;
        /// <summary>
        /// The diagram whose shapes are created, moved and deleted by Layout.
        /// </summary>
        private readonly IDiagram _diagram;
        /// <summary>
        /// Default element layout. Item1 is the flow direction, Item2 the number of elements per
        /// row or column, which is used as a divisor, and Item3 the alignment mode (justify,
        /// justify2, center or right).
        /// </summary>
        private readonly Tuple<string, int, string> _elementLayout;
        /// <summary>
        /// Per-category overrides of the element layout, keyed by the text after "ElementLayout:"
        /// and looked up by category.Type. The lookup uses the default comparer, so it is
        /// case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Tuple<string, int, string>> _elementLayoutForCategories;

        /// <summary>
        /// Sorting setting passed unchanged to LayoutModule.LayoutShapesInCategory.
        /// </summary>
        private readonly string _elementSorting;
        /// <summary>
        /// Gap between elements. LayoutModule uses it, and the justify2 mode uses it again between
        /// stretched elements.
        /// </summary>
        private readonly int _elementSpacing;
        /// <summary>
        /// Source of element proxies and of the primary and secondary entity mapping queries.
        /// Layout may call it even when a proxy was supplied, so it is needed in both cases.
        /// </summary>
        private readonly Facet _facet;
        /// <summary>
        /// Method model used to resolve the shape types of categories and child shapes.
        /// </summary>
        private readonly IMethod _method;
        /// <summary>
        /// Not readonly because the private Layout rewrites the reversed directions to their
        /// forward form after reversing the category list.
        /// </summary>
        private string _categoryLayout;
        /// <summary>
        /// May be supplied by the caller. Otherwise Layout resolves it from the facet on first use
        /// and keeps it.
        /// </summary>
        private ProxyBase _elementProxy;

        /// <summary>
        /// Parses every setting up front. Missing or unrecognised values fall back to defaults
        /// rather than failing. The diagram must not be null because its storage is read at once.
        /// </summary>
        public ProcessHouseLayouter(Dictionary<string, string> settings, IDiagram diagram, Facet facet,
            Predicate<IEntity> childrenFilter, ContextToken token, ProxyBase proxy = null)
        {
            // Default margins in index order top, bottom, right, left. For example, they put the
            // first category at X 100, Y 200.
            var categoryMarginDefaults = new[] {200, 100, 50, 50};
            // Default padding in index order: horizontal 150, vertical 50, right-edge inset 50,
            // and a fourth value of 50.
            var categoryPaddingDefaults = new[] {150, 50, 50, 50};

            // The method model comes from the application layer storage context of the diagram,
            // not from the facet.
            _method = diagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            _diagram = diagram;
            _facet = facet;
            _elementProxy = proxy;
            _contextToken = token;
            // Null entities fail here before the caller's filter runs. This matters because
            // proxyParent in Layout can be null.
            _childrenFilter = e => e != null && (childrenFilter?.Invoke(e) ?? true);
            // Filled by the "ElementLayout:" loop at the end of the constructor.
            _elementLayoutForCategories = new Dictionary<string, Tuple<string, int, string>>();

            // TryGetValue leaves the field null when the key is missing, which the else branch
            // turns into "Maximum".
            settings.TryGetValue("CategorySize", out _categoryResize);
            if (!string.IsNullOrEmpty(_categoryResize))
            {
                // A valid value keeps its original casing and spacing, e.g. " minimum " is kept as
                // is, because every later comparison trims and lowercases.
                if (_categoryResize.ToLower().Trim() != "maximum"
                    && _categoryResize.ToLower().Trim() != "minimum")
                    _categoryResize = "Maximum";
            }
            else
                _categoryResize = "Maximum";

            // Same validation for the category flow. The reversed directions are accepted here and
            // turned into a reversed category order by the private Layout.
            settings.TryGetValue("CategoryLayout", out _categoryLayout);
            if (!string.IsNullOrEmpty(_categoryLayout))
            {
                if (_categoryLayout.ToLower().Trim() != "toptobottom"
                    && _categoryLayout.ToLower().Trim() != "lefttoright"
                    && _categoryLayout.ToLower().Trim() != "righttoleft"
                    && _categoryLayout.ToLower().Trim() != "bottomtotop")
                    _categoryLayout = "TopToBottom";
            }
            else
                _categoryLayout = "TopToBottom";

            // LayoutModule.Parse4Int receives the settings, the key and the default array and
            // writes the padding array that is indexed below.
            LayoutModule.Parse4Int(settings, "CategoryPadding", categoryPaddingDefaults, out _categoryPadding);
            // Same for the margins, with the margin defaults.
            LayoutModule.Parse4Int(settings, "CategoryMargin", categoryMarginDefaults, out _categoryMargin);
            // A null category selects the global element settings. Spacing and sorting are taken
            // only from here and are never overridden per category.
            LayoutModule.ParseElementsLayoutSettings(settings, null, out _elementSpacing, out _elementSorting,
                out _elementLayout);

            // Collects per-category element layouts from keys of the form
            // "ElementLayout:<category>".
            foreach (var key in settings.Keys)
            {
                // The prefix test ignores case, so "elementlayout:X" and "ElementLayout:X" both
                // map to category "X". When both exist, the one enumerated last wins.
                if (key.StartsWith("ElementLayout:", StringComparison.OrdinalIgnoreCase))
                {
                    // Splitting into at most two parts keeps later colons in the category name, so
                    // "ElementLayout:A:B" gives category "A:B".
                    var pair = key.Split(new[] {':'}, 2);
                    if (pair.Length == 2)
                    {
                        var category = pair[1];
                        // A key of just "ElementLayout:" yields an empty category and is ignored.
                        if (!string.IsNullOrEmpty(category))
                        {
                            // Only the layout tuple of the override is kept. Its spacing and
                            // sorting outputs are discarded.
                            LayoutModule.ParseElementsLayoutSettings(settings, category, out _, out _,
                                out var layout);
                            _elementLayoutForCategories[category] = layout;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without changing the diagram when no element proxy can be found. Otherwise
        /// it returns the private Layout's result after storing new shapes and deleting every shape
        /// that played no part.
        /// </summary>
        public bool Layout()
        {
            // New shapes created in this run. They are stored together only after positioning.
            var transientShapes = new List<IStorable>();
            // Every shape kept in the result, whether category or child. Shapes missing from this
            // set are deleted at the end.
            var associatedShapes = new HashSet<IShape>();

            // Keeps a proxy passed to the constructor. With a null facet and no proxy it stays
            // null, and Layout returns false.
            _elementProxy ??= _facet?.GetElementProxy(_diagram);
            if (_elementProxy == null)
            {
                return false;
            }

            // Maps each category shape to its child shapes. Every key gets its own list here, so
            // the private Layout finds a list for each category.
            var categoryShapesDic = new Dictionary<IShape, List<IShape>>();
            // Ascending ZIndex decides the order in which categories are added, and so the order
            // in which they are laid out.
            foreach (var childShape in _diagram.GetShapes().OrderBy(s => s.ZIndex))
            {
                if (_childrenFilter?.Invoke(childShape) == false)
                    continue;

                // A shape counts as a category only when the data source returns a parent proxy
                // for it. Shapes without one are not marked and are deleted by the final sweep.
                var childProxy = ProxyBase.Get(_elementProxy.Context, childShape);
                if (_contextToken.FacetView.DataSource.GetParentProxy(_contextToken, childProxy) == null)
                    continue;

                // Marked before any child is built so that the sweep never removes a category.
                associatedShapes.Add(childShape);
                categoryShapesDic.Add(childShape, new List<IShape>());
            }

            foreach (var categoryShape in categoryShapesDic.Keys)
            {
                // The proxy and parent lookup is repeated for each category. Its result also
                // decides below whether shapes without an element proxy may be kept.
                var categoryProxy = ProxyBase.Get(_elementProxy.Context, categoryShape);
                if (_contextToken.FacetView.DataSource.GetParentProxy(_contextToken, categoryProxy) == null)
                    continue;

                // Children come from every diagram linked to the category's item, except
                // release-cycle and association diagrams.
                var linkedDiagrams = categoryShape.Item.GetLinkedDiagrams()
                    .ExcludeReleaseCycleDiagrams()
                    .ExcludeAssociationDiagrams();

                foreach (var diagram in linkedDiagrams)
                {
                    // Only structure-building shapes count, in ascending ZIndex. That order
                    // becomes the order of childrenInCategory, on which the row and column index
                    // arithmetic below depends.
                    var shapesInCategory = diagram.GetShapes()
                        .Where(s => s.IsStructureBuilding()).OrderBy(s => s.ZIndex);

                    foreach (var shapeInCategory in shapesInCategory)
                    {
                        // Shapes with no primary mapped entity are never mirrored.
                        if (RuleSetHelper.GetPrimaryMappedEntity(shapeInCategory) == null)
                            continue;
                        // Secondary mapped entities are queried only when the shape has no element
                        // proxy. When a proxy exists, associations stays null.
                        ProxyBase shapeProxy = _facet.GetElementProxy(shapeInCategory);
                        IEnumerable<IEntity> associations = null;
                        if (shapeProxy == null)
                        {
                            associations = _facet.GetSecondaryMappedEntities(shapeInCategory.Item);
                        }

                        // Because associations is always null when shapeProxy exists, shapes with
                        // a proxy are skipped here exactly when categoryProxy is null.
                        if (associations == null && categoryProxy == null)
                        {
                            continue;
                        }

                        // Reuses the first shape on this diagram that shows the same item, so
                        // repeated runs move existing shapes instead of duplicating them.
                        var childShape = _diagram.GetShapesOf(shapeInCategory.Item).FirstOrDefault();
                        // For a shape whose proxy has a parent, the filter is applied to the first
                        // non-association, non-release-cycle diagram linked to its item. Otherwise
                        // it is applied to the item itself.
                        var proxyParent = shapeProxy != null &&
                                          _contextToken.FacetView.DataSource.GetParentProxy(_contextToken, shapeProxy) != null
                            ? (IEntity)shapeInCategory.Item.GetLinkedDiagrams()
                                .ExcludeAssociationDiagrams()
                                .ExcludeReleaseCycleDiagrams()
                                .FirstOrDefault()
                            : shapeInCategory.Item;
                        // The wrapped filter rejects null, so an item whose proxy has a parent but
                        // which has no such linked diagram is also dropped here.
                        if (_childrenFilter?.Invoke(proxyParent) == false)
                        {
                            // A rejected shape that already exists on this diagram is deleted at
                            // once rather than left for the final sweep.
                            if (childShape != null)
                                _diagram.Storage.Delete(childShape.PrimaryKey);
                            continue;
                        }

                        if (childShape == null)
                        {
                            // The new shape stays transient until StoreWithDependencies runs after
                            // layout. EnsureOriginKey is applied at creation.
                            childShape = _diagram.Storage.CreateTransientShape().EnsureOriginKey();

                            // Tracked so that it can be stored in one call after its position is
                            // known.
                            transientShapes.Add(childShape);

                            childShape.Diagram = _diagram;
                            childShape.Item = shapeInCategory.Item;
                        }

                        // Looks for a shape type, allowed for the item's type on this diagram,
                        // whose name matches the source shape's type. _method.ItemTypes is indexed
                        // by the item's type.
                        var shapeType = MethodHelper.FindShapeTypes(_method, _method.ItemTypes[shapeInCategory.Item.Type], _diagram)
                            .FirstOrDefault(st => st.Name.Equals(shapeInCategory.Type));
                        if (shapeType == null)
                        {
                            // Falls back to the shape type MethodHelper.FindShapeType picks for
                            // the item type when no name matches.
                            shapeType = MethodHelper.FindShapeType(_method, _method.ItemTypes[shapeInCategory.Item.Type], _diagram);
                        }

                        // Type and size are rewritten on reused shapes too. The size returns to
                        // the type's default each run, so earlier justify2 stretching does not
                        // build up.
                        childShape.Type = shapeType.Name;
                        childShape.Size = shapeType.DefaultSize;
                        // ZIndex and IsActive are copied from the shape in the linked diagram, so
                        // the mirrored shape follows its source.
                        childShape.ZIndex = shapeInCategory.ZIndex;
                        childShape.IsActive = shapeInCategory.IsActive;

                        // Copies every attribute of the source shape, culture included, onto the
                        // mirrored shape.
                        foreach (var attribute in shapeInCategory.GetAttributes())
                        {
                            StorageUtility.SetAttributeValue(childShape, attribute.Type, attribute.Culture, attribute.Value);
                        }

                        // Appended in the ZIndex order of the source diagram. An item that appears
                        // in several linked diagrams can be added more than once.
                        categoryShapesDic[categoryShape].Add(childShape);
                        associatedShapes.Add(childShape);
                    }
                }
            }

            // Positions and sizes are computed before storing, so the stored transient shapes
            // already carry their final geometry.
            var result = Layout(categoryShapesDic);

            // Persists all shapes created in this run, whether or not they were positioned.
            _diagram.Storage.StoreWithDependencies(transientShapes);

            var remainingShapes = new List<IShape>();

            // The shape list is copied and deletion happens in a second loop, so the diagram's
            // shape collection is not changed while it is enumerated.
            foreach (var shape in _diagram.GetShapes().ToList())
            {
                // Collects filtered shapes, categories without a parent proxy and leftovers from
                // earlier runs. None of these were marked as associated.
                if (associatedShapes.Contains(shape) == false)
                    remainingShapes.Add(shape);
            }

            foreach (var shape in remainingShapes)
            {
                _diagram.Storage.Delete(shape.PrimaryKey);
            }

            // False can only come from the early return above. The private Layout always returns
            // true.
            return result;
        }

        /// <summary>
        /// Places category shapes along one axis, places their children through LayoutModule,
        /// applies the Maximum resize and then moves children horizontally per alignment mode. It
        /// changes Position and Size on the shapes and rewrites _categoryLayout.
        /// </summary>
        private bool Layout(Dictionary<IShape, List<IShape>> categoryShapesDic)
        {
            // Categories are taken in the dictionary's key order, which follows how the public
            // Layout added them.
            var categories = new List<IShape>(categoryShapesDic.Keys);

            // Padding [0] and [1] offset the first child from the category shape. Padding [2] is
            // the right-edge inset used by the alignment modes.
            float elementPaddingHorizontal = _categoryPadding[0];
            float elementPaddingVertical = _categoryPadding[1];
            float elementPaddingFirst = _categoryPadding[2];
            float categoryMarginTop = _categoryMargin[0];
            float categoryMarginBottom = _categoryMargin[1];
            float categoryMarginRight = _categoryMargin[2];
            float categoryMarginLeft = _categoryMargin[3];
            // X starts from margin [1] and Y from margin [0]. With the default margins, the first
            // category lands at (100, 200).
            float x = categoryMarginBottom;
            float y = categoryMarginTop;
            // The largest content width and height among categories, used by the Maximum resize
            // pass.
            float maxCategoryWidth = 0.0f;
            float maxCategoryHeight = 0.0f;

            // The reversed flows reverse the category list and are then handled as their forward
            // flow.
            switch (_categoryLayout.ToLower().Trim())
            {
                case "bottomtotop":
                    categories.Reverse();
                    // Rewriting the field means a second call on this instance no longer sees
                    // bottomtotop, so it does not reverse the list again.
                    _categoryLayout = "toptobottom";
                    break;
                case "righttoleft":
                    categories.Reverse();
                    _categoryLayout = "lefttoright";
                    break;
            }

            foreach (var category in categories)
            {
                // The category's own shape type gives the default size that the category is reset
                // to.
                var categoryShapeType = _method.GetShapeType(category);
                // A per-type override is used when one exists. Otherwise the global element layout
                // applies.
                if (!_elementLayoutForCategories.TryGetValue(category.Type, out var elementLayoutCur))
                    elementLayoutCur = _elementLayout;

                // Every category is reset to its default size on each run. With Minimum it keeps
                // this size, because nothing later enlarges it.
                category.Size = new SizeF(categoryShapeType.DefaultSize.Width, categoryShapeType.DefaultSize.Height);
                category.Position = new PointF(x, y);

                // Every key received a list in the public Layout, so a list is found here even for
                // a category with no children.
                categoryShapesDic.TryGetValue(category, out var childrenInCategory);
                if (childrenInCategory != null)
                {
                    // lx and ly are the cursor at which LayoutModule begins placing children. For
                    // a direction it does not recognise, the cursor stays at the category's
                    // origin.
                    var lx = x;
                    var ly = y;

                    switch (elementLayoutCur.Item1.ToLower().Trim())
                    {
                        // Horizontal flows start below the category shape. With the default
                        // padding and a category at (100, 200) of height 80, the first child
                        // starts at (150, 430).
                        case "lefttoright":
                        case "righttoleft":
                            lx = x + elementPaddingVertical;
                            ly = ly + category.Size.Height + elementPaddingHorizontal;
                            break;
                        case "bottomtotop":
                        // Vertical flows start to the right of the category shape. With the
                        // default padding and a category at (100, 200) of width 120, the first
                        // child starts at (270, 350).
                        case "toptobottom":
                            lx = lx + category.Size.Width + elementPaddingVertical;
                            ly = y + elementPaddingHorizontal;

                            break;
                    }


                    // LayoutModule positions the children, advances lx and ly through ref, and
                    // reports the right-most and bottom-most child edges, which are used below as
                    // the category's content extent.
                    LayoutModule.LayoutShapesInCategory(_contextToken, childrenInCategory, _elementSorting,
                        _elementSpacing, elementPaddingHorizontal, elementPaddingVertical, x, y,
                        elementLayoutCur, ref lx, ref ly,
                        out var maxElementRight, out var maxElementBottom);

                    // Extents are measured from the category's origin and are never smaller than
                    // the category's default size, so an empty category still counts with its own
                    // size.
                    var currentCategoryWidth = maxElementRight - x;
                    var currentCategoryHeight = maxElementBottom - y;

                    if (currentCategoryWidth < category.Size.Width)
                    {
                        currentCategoryWidth = category.Size.Width;
                    }

                    if (currentCategoryHeight < category.Size.Height)
                    {
                        currentCategoryHeight = category.Size.Height;
                    }

                    // The next category starts past the cursor LayoutModule left behind. For
                    // toptobottom with the default margins, the next Y is ly + 50 + 200.
                    switch (_categoryLayout.ToLower().Trim())
                    {
                        case "lefttoright":
                            // For lefttoright with the default margins, the next X is lx + 50 +
                            // 100.
                            x = lx + categoryMarginRight + categoryMarginBottom;
                            break;
                        case "toptobottom":
                            y = ly + categoryMarginLeft + categoryMarginTop;
                            break;
                    }


                    // Only categories reached here add to the maximums. Every category is reached
                    // because its list is never null.
                    if (maxCategoryWidth < currentCategoryWidth)
                    {
                        maxCategoryWidth = currentCategoryWidth;
                    }

                    if (maxCategoryHeight < currentCategoryHeight)
                    {
                        maxCategoryHeight = currentCategoryHeight;
                    }
                }
            }

            // Maximum gives every category the largest content extent across the flow: a common
            // width for top-to-bottom stacks and a common height for left-to-right rows. The other
            // dimension keeps its default.
            if (_categoryResize.ToLower().Trim() == "maximum")
            {
                foreach (var category in categories)
                {
                    switch (_categoryLayout.ToLower().Trim())
                    {
                        case "toptobottom":
                            // For example, contents of widths 600 and 900 make both categories 900
                            // wide, even though neither category's size was set from its contents
                            // before this.
                            category.Size = new SizeF(maxCategoryWidth, category.Size.Height);
                            break;
                        case "lefttoright":
                            category.Size = new SizeF(category.Size.Width, maxCategoryHeight);
                            break;
                    }
                }
            }

            // Alignment runs after the resize because each mode measures free space against the
            // category's final right edge.
            foreach (var category in categories)
            {
                if (!_elementLayoutForCategories.TryGetValue(category.Type, out var elementLayoutCur))
                    elementLayoutCur = _elementLayout;

                var direction = elementLayoutCur.Item1.ToLower().Trim(); //toptobotttom, bottomtotop, lefttoright, righttoleft
                // Only the forward names remain after this, so the righttoleft and bottomtotop
                // labels in the inner switches are never matched.
                switch (direction)
                {
                    case "righttoleft":
                        direction = "lefttoright";
                        break;
                    case "bottomtotop":
                        direction = "toptobottom";
                        break;
                }

                // Item2 is used as a divisor and a stride in every mode below, so it must be
                // positive whenever a category has children.
                var maxPerRow = elementLayoutCur.Item2;

                categoryShapesDic.TryGetValue(category, out var childrenInCategory);
                if (childrenInCategory != null)
                {
                    switch (elementLayoutCur.Item3.ToLower().Trim()) //Layout
                    {
                        // Every mode below changes only X positions (and justify2 also widths).
                        // Rows stay at the vertical positions LayoutModule gave them.
                        case "justify":
                            switch (direction)
                            {
                                case "lefttoright":
                                case "righttoleft":
                                {
                                    // The row count is the element count divided by the per-row
                                    // count, rounded up. For 7 elements and 3 per row, that gives
                                    // 3 rows covering 1-based ranges 1–3, 4–6 and 7–7.
                                    var elementCount = childrenInCategory.Count;
                                    var rowCount = elementCount / maxPerRow;
                                    if ((elementCount % maxPerRow) != 0)
                                        rowCount++;

                                    // firstIndex and lastIndex are 1-based, so element access
                                    // subtracts 1.
                                    var firstIndex = 1;
                                    for (var i = 0; i < rowCount; i++)
                                    {
                                        var lastIndex = i * maxPerRow + maxPerRow;
                                        if (lastIndex > elementCount) lastIndex = elementCount;

                                        // Single-element rows are not justified. With one element
                                        // per row, every row is skipped.
                                        if (firstIndex == lastIndex)
                                        {
                                            firstIndex = lastIndex + 1;
                                            continue;
                                        }

                                        var lastElement = childrenInCategory[lastIndex - 1];

                                        // Free space between the last element's right edge and the
                                        // category's right edge.
                                        var rightDif =
                                            (category.Position.X + category.Size.Width) -
                                            (lastElement.Position.X + lastElement.Size.Width);
                                        // Nothing moves unless the free space exceeds the right
                                        // inset.
                                        if (rightDif > elementPaddingFirst)
                                        {
                                            // Moves the last element so that its right edge sits
                                            // exactly the inset inside the category. For a
                                            // category at X 0 of width 1000 with inset 50, a last
                                            // element of width 100 ends up at X 850.
                                            var shiftValue = rightDif - elementPaddingFirst;

                                            lastElement.Position =
                                                new PointF(lastElement.Position.X + shiftValue, lastElement.Position.Y);

                                            // Rows of three or more spread their inner elements
                                            // evenly between the fixed first element and the moved
                                            // last one. Two-element rows only move the last
                                            // element.
                                            if (lastIndex - firstIndex > 1)
                                            {
                                                // Sums the widths of the inner elements, i.e. every
                                                // element strictly between the first and the last.
                                                var gap = 0.0f;
                                                long centeredCount = 0;
                                                for (var index = lastIndex - 1; index > firstIndex; index--)
                                                {
                                                    centeredCount++;
                                                    var centeredElement = childrenInCategory[index - 1];
                                                    gap = gap + centeredElement.Size.Width;
                                                }

                                                var prevElement = childrenInCategory[firstIndex - 1];
                                                // Free horizontal space between the first element's
                                                // right edge and the last element's left edge, after
                                                // the inner widths are removed.
                                                var gapWidth = lastElement.Position.X - (prevElement.Position.X +
                                                    prevElement.Size.Width) - gap;
                                                // Divided into one gap more than there are inner
                                                // elements. For example, the first element at 50 of
                                                // width 100, one inner element of width 100 and the
                                                // last at 850 give (850 − 150 − 100) / 2 = 300.
                                                gapWidth = gapWidth / (centeredCount + 1);

                                                var currentValue = lastElement.Position.X;
                                                // Places inner elements right to left, each one gap
                                                // before its right neighbour. In the example the
                                                // middle element lands at 850 − 300 − 100 = 450.
                                                for (var index = lastIndex - 1; index > firstIndex; index--)
                                                {
                                                    var centeredElement = childrenInCategory[index - 1];

                                                    centeredElement.Position =
                                                        new PointF(currentValue - gapWidth -
                                                                   centeredElement.Size.Width,
                                                            centeredElement.Position.Y);
                                                    currentValue = centeredElement.Position.X;
                                                }
                                            }
                                        }

                                        // The next row starts right after this one's last element.
                                        firstIndex = lastIndex + 1;
                                    }
                                }
                                    break;
                                case "toptobottom":
                                case "bottomtotop":
                                {
                                    // For vertical flows the elements fill columns of maxPerRow
                                    // each, so visual row i consists of indices i, i+maxPerRow,
                                    // i+2·maxPerRow and so on. At most maxPerRow such rows exist.
                                    var elementCount = childrenInCategory.Count;
                                    var maxElement = (elementCount >= maxPerRow) ? maxPerRow : elementCount;
                                    var rowCount = elementCount / maxPerRow;
                                    if ((elementCount % maxPerRow) != 0)
                                        rowCount++;

                                    var startIndex = 0;
                                    for (var i = 0; i < maxElement; i++)
                                    {
                                        // Starts from the candidate in the last column and steps
                                        // back one column while it lies past the end. For 7
                                        // elements and 3 per row: row 0 is 0,3,6; row 1 is 1,4 (7
                                        // stepped back); row 2 is 2,5.
                                        var endIndex = maxPerRow * (rowCount - 1) + i;
                                        if (endIndex > elementCount - 1)
                                        {
                                            while (endIndex > elementCount - 1)
                                                endIndex -= maxPerRow;
                                        }

                                        // A row that has an element only in the first column is
                                        // left alone.
                                        if (startIndex == endIndex)
                                        {
                                            startIndex++;
                                            continue;
                                        }

                                        var lastElement = childrenInCategory[endIndex];

                                        var rightDif =
                                            (category.Position.X + category.Size.Width) -
                                            (lastElement.Position.X + lastElement.Size.Width);
                                        if (rightDif > elementPaddingFirst)
                                        {
                                            // Same shift as the horizontal case: the row's last
                                            // element is moved so that it ends the inset inside
                                            // the category.
                                            var shiftValue = rightDif - elementPaddingFirst;
                                            lastElement.Position =
                                                new PointF(lastElement.Position.X + shiftValue, lastElement.Position.Y);

                                            // No minimum count is checked. With two columns the
                                            // inner loop does not run, centeredCount stays 0 and
                                            // only the last element moves.
                                            var gap = 0.0f;
                                            long centeredCount = 0;
                                            // Inner elements are found by stepping back one column
                                            // at a time and stopping before the row's first
                                            // element.
                                            for (var index = endIndex - maxPerRow; index > startIndex;
                                                 index = index - maxPerRow)
                                            {
                                                centeredCount++;
                                                var centeredElement = childrenInCategory[index];
                                                gap = gap + centeredElement.Size.Width;
                                            }

                                            // startIndex always equals i, so the row's first
                                            // element is the one in the first column.
                                            var firstElement = childrenInCategory[startIndex];

                                            var gapWidth = lastElement.Position.X -
                                                (firstElement.Position.X + firstElement.Size.Width) - gap;
                                            gapWidth = gapWidth / (centeredCount + 1);

                                            var currentValue = lastElement.Position.X;

                                            for (var index = endIndex - maxPerRow; index > startIndex;
                                                 index = index - maxPerRow)
                                            {
                                                var centeredElement = childrenInCategory[index];
                                                centeredElement.Position =
                                                    new PointF(currentValue - gapWidth -
                                                               centeredElement.Size.Width, centeredElement.Position.Y);
                                                currentValue = centeredElement.Position.X;
                                            }
                                        }

                                        // Advanced on every path, including the single-column
                                        // skip, so it stays equal to i.
                                        startIndex++;
                                    }
                                }
                                    break;
                            }

                            break;

                        // justify2 stretches every element of a row to one common width so that
                        // the row spans from its first element's X to the inset before the
                        // category's right edge.
                        case "justify2":
                            switch (direction)
                            {
                                case "lefttoright":
                                case "righttoleft":
                                {
                                    var elementCount = childrenInCategory.Count;
                                    var rowCount = elementCount / maxPerRow;
                                    // Same rounded-up row count and 1-based ranges as justify.
                                    // Unlike justify, single-element rows are processed too and
                                    // are widened to fill.
                                    if ((elementCount % maxPerRow) != 0)
                                        rowCount++;

                                    var firstIndex = 1;
                                    for (var i = 0; i < rowCount; i++)
                                    {
                                        var lastIndex = i * maxPerRow + maxPerRow;
                                        if (lastIndex > elementCount) lastIndex = elementCount;

                                        var lastElement = childrenInCategory[lastIndex - 1];

                                        var rightDif =
                                            (category.Position.X +
                                             category.Size.Width) -
                                            (lastElement.Position.X + lastElement.Size.Width);

                                        if (rightDif > elementPaddingFirst)
                                        {
                                            // Each element gets (category right edge − first X −
                                            // inset − spacing·(n−1)) / n. For a category at X 0 of
                                            // width 1000, first X 50, inset 50, spacing 20 and n
                                            // 3, the width is 860 / 3 ≈ 286.67, and the last
                                            // element ends at 950.
                                            var elementCountInRow = lastIndex - firstIndex + 1;
                                            var firstElement = childrenInCategory[firstIndex - 1];
                                            var elementWidth = (category.Size.Width -
                                                firstElement.Position.X +
                                                category.Position.X -
                                                elementPaddingFirst -
                                                (_elementSpacing * (elementCountInRow - 1))) /
                                                elementCountInRow;
                                            // The first element keeps its X and only changes
                                            // width. Each following element is placed one width
                                            // plus spacing after the previous one.
                                            firstElement.Size = new SizeF(elementWidth, firstElement.Size.Height);

                                            var previousX = firstElement.Position.X;

                                            for (var index = firstIndex + 1; index <= lastIndex; index++)
                                            {
                                                var centeredElement = childrenInCategory[index - 1];
                                                centeredElement.Position =
                                                    new PointF(
                                                        previousX + elementWidth + _elementSpacing,
                                                        centeredElement.Position.Y);
                                                centeredElement.Size = new SizeF(elementWidth,
                                                    centeredElement.Size.Height);
                                                previousX = centeredElement.Position.X;
                                            }
                                        }

                                        firstIndex = lastIndex + 1;
                                    }
                                }
                                    break;

                                case "toptobottom":
                                case "bottomtotop":
                                {
                                    var elementCount = childrenInCategory.Count;
                                    var maxElement = (elementCount >= maxPerRow) ? maxPerRow : elementCount;
                                    var rowCount = elementCount / maxPerRow;
                                    if ((elementCount % maxPerRow) != 0)
                                        rowCount++;

                                    var startIndex = 0;
                                    for (var i = 0; i < maxElement; i++)
                                    {
                                        var endIndex = maxPerRow * (rowCount - 1) + i;
                                        if (endIndex > elementCount - 1)
                                        {
                                            while (endIndex > elementCount - 1)
                                                endIndex -= maxPerRow;
                                        }

                                        var lastElement = childrenInCategory[endIndex];

                                        var rightDif =
                                            (category.Position.X + category.Size.Width) -
                                            (lastElement.Position.X + lastElement.Size.Width);
                                        if (rightDif > elementPaddingFirst)
                                        {
                                            // The number of elements in this visual row is the
                                            // number of columns it spans, counted by stepping
                                            // maxPerRow from startIndex to endIndex.
                                            var elementCountInRow = (endIndex - startIndex) / maxPerRow + 1;

                                            var firstElement = childrenInCategory[startIndex];
                                            var elementWidth = (category.Size.Width -
                                                firstElement.Position.X +
                                                category.Position.X -
                                                elementPaddingFirst -
                                                (_elementSpacing * (elementCountInRow - 1))) / elementCountInRow;
                                            // Uses the same width formula and left-to-right
                                            // placement as the horizontal case, stepping through
                                            // the row one column at a time.
                                            firstElement.Size = new SizeF(elementWidth, firstElement.Size.Height);

                                            var previousX = firstElement.Position.X;

                                            for (var index = startIndex + maxPerRow; index <= endIndex;
                                                 index = index + maxPerRow)
                                            {
                                                var centeredElement = childrenInCategory[index];
                                                centeredElement.Position =
                                                    new PointF(
                                                        previousX + elementWidth + _elementSpacing,
                                                        centeredElement.Position.Y);
                                                centeredElement.Size = new SizeF(elementWidth,
                                                    centeredElement.Size.Height);
                                                previousX = centeredElement.Position.X;
                                            }
                                        }

                                        startIndex++;
                                    }
                                }
                                    break;
                            }

                            break;

                        // center moves a whole row by one offset so that its span, from the first
                        // element's left edge to the last element's right edge, is centred on the
                        // category.
                        case "center":
                            switch (direction)
                            {
                                case "lefttoright":
                                case "righttoleft":
                                {
                                    var elementCount = childrenInCategory.Count;
                                    var rowCount = elementCount / maxPerRow;
                                    if ((elementCount % maxPerRow) != 0)
                                        rowCount++;

                                    var firstIndex = 1;
                                    for (var i = 0; i < rowCount; i++)
                                    {
                                        var lastIndex = i * maxPerRow + maxPerRow;
                                        if (lastIndex > elementCount) lastIndex = elementCount;

                                        var lastElement = childrenInCategory[lastIndex - 1];

                                        var rightDif =
                                            (category.Position.X + category.Size.Width) -
                                            (lastElement.Position.X + lastElement.Size.Width);
                                        if (rightDif > elementPaddingFirst)
                                        {
                                            var firstElement = childrenInCategory[firstIndex - 1];
                                            // The row's span, measured from the first element's
                                            // left edge to the last element's right edge.
                                            var rowWidth = (lastElement.Position.X + lastElement.Size.Width) -
                                                firstElement.Position.X;
                                            // The offset puts the last element's right edge at
                                            // category centre plus half the span. For a category
                                            // at X 0 of width 1000, with a row from 50 to 450, the
                                            // offset is 500 + 200 − 100 − 350 = 250, giving a row
                                            // from 300 to 700.
                                            var startPosition = (category.Size.Width / 2.0f) + (rowWidth / 2.0f) -
                                                lastElement.Size.Width;
                                            startPosition = startPosition + category.Position.X -
                                                lastElement.Position.X;

                                            // Every element in the row, first included, moves by
                                            // the same offset, so the spacing inside the row is
                                            // kept.
                                            for (var index = lastIndex; index >= firstIndex; index--)
                                            {
                                                var reversedLayouteElement = childrenInCategory[index - 1];
                                                reversedLayouteElement.Position = new PointF(
                                                    reversedLayouteElement.Position.X + startPosition,
                                                    reversedLayouteElement.Position.Y);
                                            }
                                        }

                                        firstIndex = lastIndex + 1;
                                    }
                                }
                                    break;
                                case "toptobottom":
                                case "bottomtotop":
                                {
                                    var elementCount = childrenInCategory.Count;
                                    var maxElement = (elementCount >= maxPerRow) ? maxPerRow : elementCount;
                                    var rowCount = elementCount / maxPerRow;
                                    if ((elementCount % maxPerRow) != 0)
                                        rowCount++;

                                    var startIndex = 0;
                                    for (var i = 0; i < maxElement; i++)
                                    {
                                        var endIndex = maxPerRow * (rowCount - 1) + i;
                                        if (endIndex > elementCount - 1)
                                        {
                                            while (endIndex > elementCount - 1)
                                                endIndex -= maxPerRow;
                                        }

                                        var lastElement = childrenInCategory[endIndex];

                                        var rightDif =
                                            (category.Position.X + category.Size.Width) -
                                            (lastElement.Position.X + lastElement.Size.Width);
                                        if (rightDif > elementPaddingFirst)
                                        {
                                            var firstElement = childrenInCategory[startIndex];

                                            // Although the variable is named for a height, it is
                                            // measured on X: the horizontal span of the visual row
                                            // across its columns.
                                            var columnHeight = (lastElement.Position.X +
                                                lastElement.Size.Width) -
                                                firstElement.Position.X;
                                            var startPosition = (category.Size.Width / 2.0f)
                                                + (columnHeight / 2.0f) - lastElement.Size.Width;
                                            startPosition = startPosition + category.Position.X -
                                                lastElement.Position.X;

                                            // Moves every element of the visual row, stepping back
                                            // one column at a time down to the first column.
                                            for (var index = endIndex; index >= startIndex;
                                                 index = index - maxPerRow)
                                            {
                                                var reversedLayouteElement = childrenInCategory[index];
                                                reversedLayouteElement.Position =
                                                    new PointF(
                                                        reversedLayouteElement.Position.X + startPosition,
                                                        reversedLayouteElement.Position.Y);
                                            }
                                        }

                                        startIndex++;
                                    }
                                }
                                    break;
                            }

                            break;
                        // right moves a whole row by the free space minus the inset, so that the
                        // last element ends the inset inside the category's right edge while gaps
                        // stay unchanged.
                        case "right":
                            switch (direction)
                            {
                                case "lefttoright":
                                case "righttoleft":
                                {
                                    var elementCount = childrenInCategory.Count;
                                    var rowCount = elementCount / maxPerRow;
                                    if ((elementCount % maxPerRow) != 0)
                                        rowCount++;

                                    var firstIndex = 1;
                                    for (var i = 0; i < rowCount; i++)
                                    {
                                        var lastIndex = i * maxPerRow + maxPerRow;
                                        if (lastIndex > elementCount) lastIndex = elementCount;

                                        var lastElement = childrenInCategory[lastIndex - 1];

                                        var rightDif =
                                            (category.Position.X + category.Size.Width) -
                                            (lastElement.Position.X + lastElement.Size.Width);
                                        if (rightDif > elementPaddingFirst)
                                        {
                                            // For a category at X 0 of width 1000 with inset 50
                                            // and a row ending at 450, every element of the row
                                            // moves 500 to the right.
                                            var shiftValue = rightDif - elementPaddingFirst;
                                            for (var index = lastIndex; index >= firstIndex; index--)
                                            {
                                                var currentElement = childrenInCategory[index - 1];
                                                currentElement.Position =
                                                    new PointF(currentElement.Position.X + shiftValue,
                                                        currentElement.Position.Y);
                                            }
                                        }

                                        firstIndex = lastIndex + 1;
                                    }
                                }
                                    break;

                                case "toptobottom":
                                case "bottomtotop":
                                {
                                    var elementCount = childrenInCategory.Count;
                                    var maxElement = (elementCount >= maxPerRow) ? maxPerRow : elementCount;
                                    var rowCount = elementCount / maxPerRow;
                                    if ((elementCount % maxPerRow) != 0)
                                        rowCount++;

                                    var startIndex = 0;
                                    for (var i = 0; i < maxElement; i++)
                                    {
                                        var endIndex = maxPerRow * (rowCount - 1) + i;
                                        if (endIndex > elementCount - 1)
                                        {
                                            while (endIndex > elementCount - 1)
                                                endIndex -= maxPerRow;
                                        }

                                        var lastElement = childrenInCategory[endIndex];

                                        var rightDif =
                                            (category.Position.X + category.Size.Width) -
                                            (lastElement.Position.X + lastElement.Size.Width);
                                        if (rightDif > elementPaddingFirst)
                                        {
                                            // Same shift for vertical flows, applied to each
                                            // element of the visual row from the last column back
                                            // to the first.
                                            var shiftValue = rightDif - elementPaddingFirst;
                                            for (var index = endIndex; index >= startIndex;
                                                 index = index - maxPerRow)
                                            {
                                                var currentElement = childrenInCategory[index];
                                                currentElement.Position =
                                                    new PointF(currentElement.Position.X + shiftValue,
                                                        currentElement.Position.Y);
                                            }
                                        }

                                        startIndex++;
                                    }
                                }
                                    break;
                            }

                            break;
                    }
                }
            }

            // Always true. Only the public Layout can report failure.
            return true;
        }
    }
}
