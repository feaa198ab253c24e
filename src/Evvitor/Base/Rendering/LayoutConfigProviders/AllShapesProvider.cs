/*
 * Keeps every shape: the base Apply deletes none, and the base hash covers all shapes.
 */
using Evvitor.Base.Framework;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
    public class AllShapesProvider : ShapesProvider
    {
        public override bool Filter(IShape shape)
        {
            return true;
        }
    }
}
