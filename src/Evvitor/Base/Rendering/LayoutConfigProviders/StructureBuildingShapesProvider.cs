/*
 * Narrows the base provider to shapes that pass IsStructureBuilding; Apply deletes the rest, and
 * the hash ignores them.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    public class StructureBuildingShapesProvider : ShapesProvider
    {
        public override bool Filter(IShape shape)
        {
            return shape.IsStructureBuilding();
        }
    }
}
