/*
 * Turns on shape numbers for the layouts that a customization entity lists. The constructor builds
 * a fixed map from stored attribute values to layout names and exposes it as LayoutTranslator.
 * Configure reads the entity's layout values and maps them to layout names, dropping unknown ones.
 * For each matching layout it makes sure the renderer has the "Option.ShowShapeNumbers" setting
 * set to "true". A missing or empty input at any stage gives false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using LoggingUtility = Evvitor.Base.Framework.FrameworkServices.Utilities.LoggingUtility;
using StorageUtility = Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;
using LayoutConfiguration = Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;

namespace Evvitor.Base.Framework.Services.Customizations
{
  public class ShowShapeNumbersCustomization : ConfigCustomizationBase
  {
    #region Fields

    private const string CONFIG_ENTITY_TYPE = "OTX_CUSTOMIZATION_SHOW_SHAPE_NUMBERS";
    /// <summary>
    /// Holds the map from entity value to layout name; only the read-only LayoutTranslator view is
    /// exposed.
    /// </summary>
    private readonly Dictionary<string, string> _translator = new Dictionary<string, string>();

    #endregion
    #region Constructors and Destructors

    public ShowShapeNumbersCustomization()
    {
      _translator.Add("AVTX_SHOW_SHAPE_NUMBERS_LAYOUT_DETAILED", "Detailed");
      _translator.Add("AVTX_SHOW_SHAPE_NUMBERS_LAYOUT_VERTICAL_SWIMLANE", "VerticalSwimlane");
      _translator.Add("AVTX_SHOW_SHAPE_NUMBERS_LAYOUT_HORIZONTAL_SWIMLANE", "HorizontalSwimlane");
      _translator.Add("AVTX_SHOW_SHAPE_NUMBERS_LAYOUT_VERTICAL_SWIMLANE_APPLICATIONS", "VerticalSwimlaneApplications");
      _translator.Add("AVTX_SHOW_SHAPE_NUMBERS_LAYOUT_HORIZONTAL_SWIMLANE_APPLICATIONS", "HorizontalSwimlaneApplications");
      _translator.Add("AVTX_SHOW_SHAPE_NUMBERS_LAYOUT_VERTICAL_PROCESSES", "VerticalProcess");
      _translator.Add("AVTX_SHOW_SHAPE_NUMBERS_LAYOUT_COMPARISON", "Comparison");
      _translator.Add("AVTX_SHOW_SHAPE_NUMBERS_LAYOUT_HORIZONTAL_PROCESS", "HorizontalProcess");

      LayoutTranslator = new ReadOnlyDictionary<string, string>(_translator);
    }

    #endregion
    #region Public properties

    public override string ConfigurationEntityType => CONFIG_ENTITY_TYPE;
    public ReadOnlyDictionary<string, string> LayoutTranslator { get; }

    #endregion
    #region Public Methods and Operators

    public override bool Configure(IContext context, IEntity entity)
    {
      try
      {
        if (context == null)
        {
          return false;
        }

        // The entity type is compared case-insensitively, so
        // "otx_customization_show_shape_numbers" is accepted too.
        if (entity == null || !StringComparer.OrdinalIgnoreCase.Equals(CONFIG_ENTITY_TYPE, entity.Type))
        {
          return false;
        }

        // The layout list is read with the invariant culture, so the result does not depend on the
        // current culture.
        var attibuteTypes = StorageUtility.GetAttributeValue<string[]>(entity, "ATX_SHOW_SHAPE_NUMBERS_LAYOUTS", CultureInfo.InvariantCulture);

        if (attibuteTypes.IsEmpty())
        {
          return false;
        }

        // Unknown values map to null and are dropped. For example,
        // ["AVTX_SHOW_SHAPE_NUMBERS_LAYOUT_DETAILED", "X"] yields ["Detailed"].
        var layoutKeys = attibuteTypes.Select(v => LayoutTranslator.ContainsKey(v) ? LayoutTranslator[v] : null)
                                      .ExcludeNullValues();

        if (layoutKeys.IsEmpty())
        {
          return false;
        }

        // The layout lookup is deferred. The layouts are looked up again each time the sequence is
        // enumerated, both by IsEmpty and by the loop.
        var layouts = layoutKeys.Select(l => context.LayoutConfig.Layouts[l]);

        if (layouts.IsEmpty())
        {
          return false;
        }

        foreach (var layout in layouts)
        {
          // A layout without a renderer gets a new StandardRenderer, so the setting has somewhere
          // to go.
          var renderer = layout.Renderer ?? new LayoutConfiguration.Renderer
          {
            Implementation = "Evvitor.Base.Rendering.StandardRenderer, Evvitor.Base.Rendering"
          };

          var setting = renderer.Settings.FirstOrDefault(s => s.Name == "Option.ShowShapeNumbers");

          if (setting == null)
          {
            setting = new Configuration.KeyValueSetting
            {
              Name = "Option.ShowShapeNumbers",
              Value = "true"
            };

            renderer.Settings.Add(setting);
          }

          // Also overwrites a setting that was already there with another value, such as "false".
          setting.Value = "true";
          // Assigning back attaches a newly created renderer to the layout; for an existing
          // renderer it is the same object.
          layout.Renderer = renderer;
        }

        return true;
      }
      catch (Exception exception)
      {
        // Failures are logged and reported as false, and layouts already updated in earlier passes
        // of the loop stay changed.
        LoggingUtility.LogException(exception);

        return false;
      } 
    }

    #endregion
  }
}
