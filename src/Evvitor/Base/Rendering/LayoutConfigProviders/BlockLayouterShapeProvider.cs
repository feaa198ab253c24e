using System;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Rendering.LayoutConfigProviders
{
  /// <summary>
  /// Provides structure building shapes and excludes <see cref="IShape"/>s whose <see cref="IEntity.Type"/> contains "STX_RULE".
  /// </summary>
  public class BlockLayouterShapeProvider : ShapesProvider
  {
    /// <inheritdoc />
    public override bool Filter(IShape shape) => shape.IsStructureBuilding() && !shape.Type.Contains("STX_RULE");
  }
}
