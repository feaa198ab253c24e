/*
 * Packs widget shapes onto a page grid whose column count comes from the diagram attribute
 * ATX_OVERVIEW_PAGE_WIDTH, with JsonCanvas.COLUMN_COUNT as the default. Each shape spans
 * ATX_WIDGET_WIDTH by ATX_WIDGET_HEIGHT cells. Shapes are handled in ZIndex order, and each goes
 * to the first cursor position whose whole block is free and inside the page. A set of occupied
 * cells is shared across the loop and drives both the search and the marking. After placement, the
 * layouter sets the position and size of each shape and clears its shadow. Finally it gives the
 * rendered and original diagrams the same background colour.
 */
using Evvitor.Base.Canvas.JsonCanvas;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Rendering.Layouters
{
    public class OverviewPageLayouter : IDiagramLayouter
    {
        public OverviewPageLayouter(Framework.FrameworkServices.Configuration.SettingsBase settings) { }

        /// <summary>
        /// Moves one column right, wrapping to column 0 of the next row at columnCount. For
        /// example, (3,1) with 4 columns gives (0,2).
        /// </summary>
        private static Tuple<int, int> GetNextCell(Tuple<int, int> cell, int columnCount)
        {
            int col = cell.Item1 + 1;

            if (col == columnCount)
            {
                int row = cell.Item2 + 1;
                return new Tuple<int, int>(0, row);
            }

            int row1 = cell.Item2;
            return new Tuple<int, int>(col, row1);
        }

        /// <summary>
        /// Checks every cell of the widgetWidth by widgetHeight block whose top-left is
        /// currentCell. A zero width or height checks nothing and returns false.
        /// </summary>
        private static bool IsAnyFull(HashSet<Tuple<int, int>> fullCells, Tuple<int, int> currentCell, int widgetWidth, int widgetHeight)
        {
            for (int colOffset = 0; colOffset < widgetWidth; colOffset++)
            {
                for (int rowOffset = 0; rowOffset < widgetHeight; rowOffset++)
                {
                    if (fullCells.Contains(Tuple.Create(currentCell.Item1 + colOffset, currentCell.Item2 + rowOffset)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public IDiagram Layout(IDiagram primaryDiagram, ContextToken contextToken, LayouterProviders providers)
        {
            if (primaryDiagram == null)
            {
                return null;
            }

            // The column count is read with the invariant culture, so the attribute's number
            // format does not depend on the machine locale.
            int columnCount = primaryDiagram.GetAttributeValue("ATX_OVERVIEW_PAGE_WIDTH", JsonCanvas.COLUMN_COUNT, CultureInfo.InvariantCulture);

            RenderDiagram diagram = providers?.ShapesProvider != null
                ? new RenderDiagram(primaryDiagram,
                    primaryDiagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Method),
                    primaryDiagram.Type,
                    contextToken,
                    null,
                    providers.ShapesProvider.Filter,
                    true)
                : new RenderDiagram(primaryDiagram,
                    primaryDiagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Method),
                    primaryDiagram.Type,
                    contextToken,
                    null,
                    null,
                    true);

            IEnumerable<IShape> shapesProviderResult = providers?.ShapesProvider?.Apply(diagram, contextToken);
            IEnumerable<IShape> shapesToConsider = shapesProviderResult ?? diagram.GetShapes().Where(s => s.IsStructureBuilding());
            IOrderedEnumerable<IShape> shapesToMove = shapesToConsider.OrderBy(s => s.ZIndex);

            if (shapesToMove.IsEmpty())
            {
                return diagram;
            }

            HashSet<Tuple<int, int>> fullCells = new HashSet<Tuple<int, int>>();
            Tuple<int, int> nextCell = Tuple.Create(0, 0);

            foreach (IShape shape in shapesToMove)
            {
                int widgetWidth = shape.Item.GetAttributeValue<int>("ATX_WIDGET_WIDTH");
                int widgetHeight = shape.Item.GetAttributeValue<int>("ATX_WIDGET_HEIGHT");

                // A widget wider than the page is skipped and keeps its old position and size. The
                // search below could never find a column for it.
                if (widgetWidth > columnCount)
                {
                    continue;
                }

                // The cursor only moves forward and is not reset between shapes, so a gap left
                // behind it is never refilled by a later, smaller widget. For example, with 4
                // columns, a width of 2 and the cursor at (3,0), the test 3 + 2 > 4 holds and the
                // cursor moves to (0,1).
                while (fullCells.Contains(nextCell) || nextCell.Item1 + widgetWidth > columnCount || IsAnyFull(fullCells, nextCell, widgetWidth, widgetHeight))
                {
                    nextCell = GetNextCell(nextCell, columnCount);
                }

                // Both axes use the same fixed step per cell index, offset by the border size.
                float x = JsonCanvas.CELL_BORDER_SIZE + nextCell.Item1 * 599.7222f;
                float y = JsonCanvas.CELL_BORDER_SIZE + nextCell.Item2 * 599.7222f;

                shape.Position = new PointF(x, y);

                // A widget spanning n cells also covers the n − 1 borders between them. For
                // example, a width of 2 gives 2 × CELL_SIZE + 1 × CELL_BORDER_SIZE.
                float width = JsonCanvas.CELL_SIZE * widgetWidth + JsonCanvas.CELL_BORDER_SIZE * (widgetWidth - 1);
                float height = JsonCanvas.CELL_SIZE * widgetHeight + JsonCanvas.CELL_BORDER_SIZE * (widgetHeight - 1);

                shape.Size = new SizeF(width, height);

                // Every covered cell is marked occupied, so later widgets avoid the whole block
                // and not just its top-left cell.
                for (int colOffset = 0; colOffset < widgetWidth; colOffset++)
                {
                    for (int rowOffset = 0; rowOffset < widgetHeight; rowOffset++)
                    {
                        fullCells.Add(Tuple.Create(nextCell.Item1 + colOffset, nextCell.Item2 + rowOffset));
                    }
                }

                shape.HasShadow = false;
            }

            // "#EAEAEA" is used when the diagram has no ATX_BRUSH_2 attribute. The colour is
            // written to both the original and the render diagram so that they match.
            Color bkgColor = ColorTranslator.FromHtml(diagram.GetAttributeValue<string>("ATX_BRUSH_2") ?? "#EAEAEA");
            diagram.OriginalDiagram.BackColor = bkgColor;
            diagram.BackColor = bkgColor;

            return diagram;
        }
    }
}
