/*
 * Arranges a diagram's shapes in a uniform grid with a configured number of columns. Layout wraps
 * the primary diagram in a RenderDiagram, takes the shapes from the shapes provider when one is
 * given or else the structure-building shapes, and orders them by ZIndex. It then places them left
 * to right, row by row. Every grid cell has the size of the widest and tallest shape, and the
 * cells are separated by the configured margins.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Evvitor.Base.Rendering.Layouters
{
    public class BlockLayouter : IDiagramLayouter
    {
        /// <summary>
        /// Spacing values and the wrap width are read once in the constructor and never change
        /// afterwards.
        /// </summary>
        private readonly int _columnCount;
        private readonly int _spaceBottom;
        private readonly int _spaceLeft;
        private readonly int _spaceRight;
        private readonly int _spaceTop;

        public BlockLayouter(Framework.FrameworkServices.Configuration.SettingsBase settings)
        {
            // A missing setting falls back to its default: 60 on the left and top, 15 on the right
            // and bottom.
            _spaceLeft = settings.TryGetValue("SpaceLeft", out Framework.Configuration.KeyValueSetting spaceLeftSetting) ? spaceLeftSetting.ValueToInt() : 60;
            _spaceTop = settings.TryGetValue("SpaceTop", out Framework.Configuration.KeyValueSetting spaceTopSetting) ? spaceTopSetting.ValueToInt() : 60;
            _spaceRight = settings.TryGetValue("SpaceRight", out Framework.Configuration.KeyValueSetting spaceRightSetting) ? spaceRightSetting.ValueToInt() : 15;
            _spaceBottom = settings.TryGetValue("SpaceBottom", out Framework.Configuration.KeyValueSetting spaceBottomSetting) ? spaceBottomSetting.ValueToInt() : 15;

            // Shapes per row before wrapping. The default is 4.
            _columnCount = settings.TryGetValue("ColumnCount", out Framework.Configuration.KeyValueSetting columnCountSetting) ? columnCountSetting.ValueToInt() : 4;
        }

        public IDiagram Layout(IDiagram primaryDiagram, ContextToken contextToken, LayouterProviders providers)
        {
            // The provider's Filter is passed to the RenderDiagram only when a shapes provider
            // exists. Otherwise the filter argument is null.
            RenderDiagram diagram = providers?.ShapesProvider != null ? new RenderDiagram(primaryDiagram,
                    primaryDiagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Method),
                    primaryDiagram.Type,
                    contextToken,
                    null,
                    providers.ShapesProvider.Filter,
                    true) :
                new RenderDiagram(primaryDiagram,
                    primaryDiagram.Storage.GetFromApplicationLayerStorage(als => als.Context.Method),
                    primaryDiagram.Type,
                    contextToken,
                    null,
                    null,
                    true);

            IEnumerable<IShape> shapesProviderResult = providers?.ShapesProvider?.Apply(diagram, contextToken);
            // Only a null provider result falls back to the structure-building shapes. An empty
            // result from the provider is used as it is, and the diagram then comes back
            // unchanged.
            IEnumerable<IShape> shapesToConsider = shapesProviderResult ?? diagram.GetShapes().Where(s => s.IsStructureBuilding());
            IOrderedEnumerable<IShape> shapesToMove = shapesToConsider.OrderBy(s => s.ZIndex);

            if (shapesToMove.IsEmpty())
            {
                return diagram;
            }

            // The cell size comes from the two maxima taken separately. For example, shapes of
            // 80×50 and 100×30 give 100×50 cells, so smaller shapes sit at the top-left of their
            // cell.
            SizeF moveShapeSize = new SizeF(shapesToMove.Max(x => x.Size.Width), shapesToMove.Max(x => x.Size.Height));

            int col = 0;
            int row = 0;

            foreach (IShape shape in shapesToMove)
            {
                // For example, col 2 with a cell width of 100 gives x = 60 + 2 × (15 + 100) = 290
                // under the default settings.
                float x = _spaceLeft + (col * (_spaceRight + moveShapeSize.Width));
                float y = _spaceTop + (row * (_spaceBottom + moveShapeSize.Height));

                shape.Position = new PointF(x, y);

                col++;
                // After _columnCount shapes the column resets to 0 and the next row starts.
                if (col == _columnCount)
                {
                    col = 0;
                    row++;
                }
            }

            return diagram;
        }
    }
}
