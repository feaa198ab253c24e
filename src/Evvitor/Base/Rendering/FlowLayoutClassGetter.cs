/*
 * Delegate returning a shape's optional flow layout class and structure-object flag.
 */
using Evvitor.Base.Framework;

namespace Evvitor.Base.Rendering
{
    public delegate short? FlowLayoutClassGetter(IShape objectShape, out bool isStructureObject);
}
