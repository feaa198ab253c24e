using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
  public partial class DropNonMethodEntitiesAndAttributes
  {
    /// <summary>
    ///   A shape whose type the method does not know, or that has no item or no diagram, is dropped.
    /// </summary>
    private bool HandleShapeNotInMethodOrShapeIncomplete(IStorage context, bool result, IMethod method, string type,
      IShape shape, ConverterOptions options, bool shapeInMethod)
    {
      var reason = !shapeInMethod
        ? MESSAGEPART__SHAPE_TYPE_NOT_PART_OF_THE_METHOD
        : shape.Item == null
          ? MESSAGEPART__SHAPE_WITHOUT_UNDERLAYING_ITEM
          : MESSAGEPART__SHAPE_NOT_CONTAINED_IN_ANY_DIAGRAM;

      DropShape(context, type, shape, options, reason);
      return true;
    }

    /// <summary>
    ///   A complete shape of a method shape type is dropped when the method knows neither its item type nor its
    ///   diagram type. When its diagram type does not permit the shape type, it takes the first shape type of its
    ///   item type that the diagram type permits, or is dropped when there is none. Otherwise its attributes are
    ///   checked as those of the other entities.
    /// </summary>
    private bool HandleShapItemNotInMethodOrShapeDiagramNotInMethod(IStorage context, bool result, IMethod method,
      string type, IShape shape, ConverterOptions options)
    {
      if (!method.ItemTypes.TryGetValue(shape.Item.Type ?? string.Empty, out var itemType))
      {
        DropShape(context, type, shape, options, MESSAGEPART__SHAPE_UNDERLAYING_ITEM_TYPE_NOT_PART_OF_THE_METHOD);
        return true;
      }

      if (!method.DiagramTypes.TryGetValue(shape.Diagram.Type ?? string.Empty, out var diagramType))
      {
        DropShape(context, type, shape, options, MESSAGEPART__SHAPE_CONTAINING_DIAGRAM_NOT_PART_OF_THE_METHOD);
        return true;
      }

      if (!diagramType.ShapeTypes.ContainsKey(type))
      {
        var replacement = itemType.ShapeTypes.Keys.FirstOrDefault(diagramType.ShapeTypes.ContainsKey);
        if (replacement == null)
        {
          DropShape(context, type, shape, options, MESSAGEPART__DIAGRAM_TYPE_PERMITS_SHAPE_TYPE_BY_THE_METHOD);
          return true;
        }

        options?.ReportLog?.Log(ReportLogType.Warning, GROUP__DROP_NON_METHOD_ENTITIES_AND_ATTRIBUTES,
          string.Format(MESSAGE__SHAPE_REPLACED, type, shape.OriginKey, shape.Diagram.TryGetDebuggingName(true),
            shape.Diagram.Type, replacement));
        shape.Type = replacement;
        type = replacement;
        result = true;
      }

      return HandleEntity(context, result, method, shape, type);
    }

    private void DropShape(IStorage context, string type, IShape shape, ConverterOptions options, string reason)
    {
      options?.ReportLog?.Log(ReportLogType.Warning, GROUP__DROP_NON_METHOD_ENTITIES_AND_ATTRIBUTES,
        string.Format(MESSAGE__SHAPE_DROPED, ShapeTypeInfo(shape), shape.OriginKey,
          shape.Diagram?.TryGetDebuggingName(true) ?? "[missing]", shape.Diagram?.Type ?? "[missing]"));
      LogType(shape, reason);
      LogReport(shape, Id, type, null, reason);
      // Deleting comes after logging, which reads the shape's item and diagram.
      context.Delete(shape.PrimaryKey);
    }
  }
}
