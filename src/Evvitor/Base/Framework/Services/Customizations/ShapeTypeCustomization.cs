/*
 * Turns one stored customization entity into a shape type definition and registers it in the
 * context's method configuration. Configure validates the entity's name, geometry and size, and
 * stops with false at the first failure. It then copies the entity's localized names into each
 * culture's string table. Next it finds the shape type by name or appends a new one, and
 * overwrites its geometry, size, three pens and three brushes. It finishes by calling
 * AfterDeserialization on the method, and any exception is logged and reported as false.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using LoggingUtility = Evvitor.Base.Framework.FrameworkServices.Utilities.LoggingUtility;
using ShapeType = Evvitor.Base.Framework.FrameworkServices.Configuration.Method.ShapeType;
using StorageUtility = Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;
using TextQuality = Evvitor.Base.Framework.Configuration.TextQuality;

namespace Evvitor.Base.Framework.Services.Customizations
{
  public class ShapeTypeCustomization : ConfigCustomizationBase
  {
    #region Public Methods

    /// <summary>
    /// Returns true only when every check passes and the shape type has been written into the
    /// method; a false result may come after the localized strings were already added.
    /// </summary>
    public override bool Configure(IContext context, IEntity entity)
    {
      try
      {
        var name = StorageUtility.GetAttributeValue<string>(entity, "ATX_CUSTOMIZATION_SHAPE_TYPE");
        var shapeTypeNameRegex = new ShapeTypeNameRegex();

        // Because && binds tighter than ||, a non-blank name is accepted when it starts with
        // "ST_", starts with "STX_", or matches ShapeTypeNameRegex; only a name failing all three
        // is rejected.
        if (string.IsNullOrWhiteSpace(name) || !name.StartsWith("ST_", StringComparison.Ordinal) && !name.StartsWith("STX_", StringComparison.Ordinal) && !shapeTypeNameRegex.IsMatch(name))
        {
          return false;
        }

        var geometry = StorageUtility.GetAttributeValue<string>(entity, "ATX_CUSTOMIZATION_SHAPE_GEOMETRY");

        if (string.IsNullOrWhiteSpace(geometry))
        {
          return false;
        }

        var height = StorageUtility.GetAttributeValue<float>(entity, "ATX_CUSTOMIZATION_SHAPE_HEIGHT");
        var width = StorageUtility.GetAttributeValue<float>(entity, "ATX_CUSTOMIZATION_SHAPE_WIDTH");

        // Rejects a zero or negative size, for example height 0 or width -5, so only positive
        // dimensions reach the shape type.
        if (height < float.Epsilon || width < float.Epsilon)
        {
          return false;
        }

        var pen1Color = StorageUtility.GetAttributeValue<Color>(entity, "ATX_CUSTOMIZATION_SHAPE_PEN_COLOR_1");
        var pen2Color = StorageUtility.GetAttributeValue<Color>(entity, "ATX_CUSTOMIZATION_SHAPE_PEN_COLOR_2");
        var pen3Color = StorageUtility.GetAttributeValue<Color>(entity, "ATX_CUSTOMIZATION_SHAPE_PEN_COLOR_3");
        var pen1Width = StorageUtility.GetAttributeValue<float>(entity, "ATX_CUSTOMIZATION_SHAPE_PEN_WIDTH_1");
        var pen2Width = StorageUtility.GetAttributeValue<float>(entity, "ATX_CUSTOMIZATION_SHAPE_PEN_WIDTH_2");
        var pen3Width = StorageUtility.GetAttributeValue<float>(entity, "ATX_CUSTOMIZATION_SHAPE_PEN_WIDTH_3");
        var brush1Color = StorageUtility.GetAttributeValue<Color>(entity, "ATX_CUSTOMIZATION_SHAPE_BRUSH_COLOR_1");
        var brush2Color = StorageUtility.GetAttributeValue<Color>(entity, "ATX_CUSTOMIZATION_SHAPE_BRUSH_COLOR_2");
        var brush3Color = StorageUtility.GetAttributeValue<Color>(entity, "ATX_CUSTOMIZATION_SHAPE_BRUSH_COLOR_3");

        // ToDictionary throws if two name attributes share a culture; the catch block then turns
        // that into a false result.
        foreach (var kvp in entity.GetAttributes("AT_NAME".YieldThis()).ToDictionary(a => a.Culture, a => a.Value as string))
        {
          // A culture with no string table is skipped rather than treated as an error.
          var strings = context.GetStrings(kvp.Key);

          if (strings == null)
          {
            continue;
          }

          // The localized name is keyed as "ShapeType." plus the shape type name, for example
          // "ShapeType.ST_BOX".
          strings.TryAddString($"ShapeType.{name}", kvp.Value, TextQuality.Unknown);
        }

        var method = context.Method as FrameworkServices.Configuration.Method.Method;
        // Reusing an existing shape type keeps its place in OrderedShapeTypes; only an unknown
        // name is appended at the end.
        var shapeType = method.ShapeTypes.GetValue(name) as ShapeType;

        if (shapeType == null)
        {
          shapeType = new ShapeType
          {
            Name = name
          };

          method.OrderedShapeTypes.Add(shapeType);
        }

        // Clearing BaseType means the shape no longer inherits from another type, so only the
        // values set below define it.
        shapeType.BaseType = null;
        shapeType.LocalGeometry = geometry;
        // SizeF takes width first, so width 40 and height 20 give a default size of 40 x 20.
        shapeType.LocalDefaultSize = new SizeF(width, height);

        // There are always exactly three pens and three brushes, built from the numbered
        // attributes in order 1, 2, 3.
        shapeType.LocalPens = new List<PenInfo>
        {
          new PenInfo(penColor: pen1Color, penWidth: pen1Width),
          new PenInfo(penColor: pen2Color, penWidth: pen2Width),
          new PenInfo(penColor: pen3Color, penWidth: pen3Width),
        };

        shapeType.LocalBrushes = new List<BrushInfo>
        {
          new BrushInfo(brushColor: brush1Color),
          new BrushInfo(brushColor: brush2Color),
          new BrushInfo(brushColor: brush3Color),
        };

        // Both attribute display lists are emptied, so the customized shape starts with no
        // attribute displays.
        shapeType.LocalOrderedAttributeDisplays.Clear();
        shapeType.OrderedAttributeDisplays.Clear();

        // Called only after all properties are set, so whatever it derives sees the final values.
        method.AfterDeserialization();

        return true;
      }
      catch (Exception exception)
      {
        LoggingUtility.LogException(exception);

        return false;
      }
    }

    /// <summary>
    /// Names the entity type that this customization handles.
    /// </summary>
    public override string ConfigurationEntityType => "OTX_CUSTOMIZATION_SHAPE_TYPE";

    #endregion
  }
}
