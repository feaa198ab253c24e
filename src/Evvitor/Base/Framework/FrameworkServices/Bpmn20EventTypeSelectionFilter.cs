/*
 * Narrows the choices offered for an event's type attribute, based on the kind of event entity and
 * the trigger value that entity carries. FilterSelection checks its arguments and reads the start,
 * intermediate or end trigger attribute. It maps that trigger value to a fixed set of allowed type
 * keys and returns only the base entries whose Key is in that set. If the trigger value is missing
 * or unknown, the base selection comes back unchanged. CompleteSelection returns its dictionary
 * without changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices
{
  public class Bpmn20EventTypeSelectionFilter : IAttributeSelectionFilter
  {
    /// <summary>
    /// The only attribute type this filter accepts; FilterSelection throws a ParameterException for
    /// any other type string, compared case-sensitively.
    /// </summary>
    private const string EV_TYPE = "ATX_EV_TYPE";

    /// <summary>
    /// Each event entity type below is paired with the attribute that holds its trigger; the
    /// entity's Type picks which pair is read.
    /// </summary>
    private const string START_EV_TRIGGER_TYPE = "ATX_EV_START_TRIGGER";
    private const string START_EV_TYPE = "OTX_EV_START";

    private const string INTERMEDIATE_EV_TRIGGER_TYPE = "ATX_EV_INTERMEDIATE_TRIGGER";
    private const string INTERMEDIATE_EV_TYPE = "OTX_EV_INTERMEDIATE";

    private const string END_EV_TRIGGER_TYPE = "ATX_EV_END_TRIGGER";
    private const string END_EV_TYPE = "OTX_EV_END";

    /// <summary>
    /// Trigger values that select a key set; the STD value is shared by start and end events, while
    /// the other values apply to only one event type.
    /// </summary>
    private const string EV_TRIGGER_STD = "AVTX_EV_TRIGGER_STD";
    private const string EV_TRIGGER_INT_SUB = "AVTX_EV_TRIGGER_INT_SUB";
    private const string EV_TRIGGER_NONE_INT_SUB = "AVTX_EV_TRIGGER_NONE_INT_SUB";
    private const string EV_TRIGGER_CATCHING = "AVTX_EV_TRIGGER_CATCHING";
    private const string EV_TRIGGER_INT_BOUNDARY = "AVTX_EV_TRIGGER_INT_BOUNDARY";
    private const string EV_TRIGGER_NON_INT_BOUNDARY = "AVTX_EV_TRIGGER_NON_INT_BOUNDARY";
    private const string EV_TRIGGER_THROWING = "AVTX_EV_TRIGGER_THROWING";

    /// <summary>
    /// Keys matched against ISelectableValue.Key of the base entries, so they must equal the keys
    /// used by the attribute's value list exactly.
    /// </summary>
    private const string EV_TYPE_NONE = "AVTX_EV_TYPE_NONE";
    private const string EV_TYPE_MESSAGE = "AVTX_EV_TYPE_MESSAGE";
    private const string EV_TYPE_TIMER = "AVTX_EV_TYPE_TIMER";
    private const string EV_TYPE_ESCALATION = "AVTX_EV_TYPE_ESCALATION";
    private const string EV_TYPE_CONDITIONAL = "AVTX_EV_TYPE_CONDITIONAL";
    private const string EV_TYPE_LINK = "AVTX_EV_TYPE_LINK";
    private const string EV_TYPE_ERROR = "AVTX_EV_TYPE_ERROR";
    private const string EV_TYPE_CANCEL = "AVTX_EV_TYPE_CANCEL";
    private const string EV_TYPE_COMPENSATION = "AVTX_EV_TYPE_COMPENSATION";
    private const string EV_TYPE_SIGNAL = "AVTX_EV_TYPE_SIGNAL";
    private const string EV_TYPE_MULTIPLE = "AVTX_EV_TYPE_MULTIPLE";
    private const string EV_TYPE_PAR_MULTIPLE = "AVTX_EV_TYPE_PAR_MULTIPLE";
    private const string EV_TYPE_TERMINATE = "AVTX_EV_TYPE_TERMINATE";

    public bool IsNullable => true;

    public ReadOnlyDictionary<string, ISelectableValue> CompleteSelection(
      IEntityType entityType,
      IEntity entity,
      string type,
      ReadOnlyDictionary<string, ISelectableValue> baseDictionary)
    {
      // Adds nothing and returns the same dictionary instance it was given.
      return baseDictionary;
    }

    public IEnumerable<ISelectableValue> FilterSelection(IEntity entity, string type, IEnumerable<ISelectableValue> baseSelection)
    {
      if (entity == null)
      {
        throw new ParameterException(nameof(entity), nameof(FilterSelection));
      }

      if (string.IsNullOrWhiteSpace(type))
      {
        throw new ParameterException(nameof(type), nameof(FilterSelection));
      }

      if (!type.Equals(EV_TYPE))
      {
        throw new ParameterException(nameof(type), nameof(FilterSelection));
      }

      if (baseSelection == null)
      {
        throw new ParameterException(nameof(baseSelection), nameof(FilterSelection));
      }

      // Starts empty; if entity.Type matches none of the three event types, nothing assigns it and
      // the final Where keeps no entries at all.
      IEnumerable<string> selectionKeys = Enumerable.Empty<string>();

      if (entity.Type.Equals(START_EV_TYPE))
      {
        // A missing attribute or a null Value yields a null trigger string, which the switch sends
        // to its default branch.
        string start_EventTriggerType = entity.GetAttribute(
          START_EV_TRIGGER_TYPE,
          CultureInfo.InvariantCulture)?.Value?.ToString();

        switch (start_EventTriggerType)
        {
          case EV_TRIGGER_STD:
            selectionKeys = new List<string>
            {
              EV_TYPE_NONE,
              EV_TYPE_MESSAGE,
              EV_TYPE_TIMER,
              EV_TYPE_CONDITIONAL,
              EV_TYPE_SIGNAL,
              EV_TYPE_MULTIPLE,
              EV_TYPE_PAR_MULTIPLE
            };
            break;
          case EV_TRIGGER_INT_SUB:
            selectionKeys = new List<string>
            {
              EV_TYPE_MESSAGE,
              EV_TYPE_TIMER,
              EV_TYPE_ESCALATION,
              EV_TYPE_CONDITIONAL,
              EV_TYPE_ERROR,
              EV_TYPE_COMPENSATION,
              EV_TYPE_SIGNAL,
              EV_TYPE_MULTIPLE,
              EV_TYPE_PAR_MULTIPLE
            };
            break;
          case EV_TRIGGER_NONE_INT_SUB:
            selectionKeys = new List<string>
            {
              EV_TYPE_MESSAGE,
              EV_TYPE_TIMER,
              EV_TYPE_ESCALATION,
              EV_TYPE_CONDITIONAL,
              EV_TYPE_SIGNAL,
              EV_TYPE_MULTIPLE,
              EV_TYPE_PAR_MULTIPLE
            };
            break;
          default:
            // An unknown or absent start trigger leaves the selection unfiltered rather than
            // empty.
            return baseSelection;
        }
      }
      else if (entity.Type.Equals(INTERMEDIATE_EV_TYPE))
      {
        string intermediate_EventTriggerType = entity.GetAttribute(
          INTERMEDIATE_EV_TRIGGER_TYPE,
          CultureInfo.InvariantCulture)?.Value?.ToString();

        switch (intermediate_EventTriggerType)
        {
          // A catching intermediate event is the only intermediate case besides throwing that
          // allows LINK.
          case EV_TRIGGER_CATCHING:
            selectionKeys = new List<string>
            {
              EV_TYPE_MESSAGE,
              EV_TYPE_TIMER,
              EV_TYPE_CONDITIONAL,
              EV_TYPE_LINK,
              EV_TYPE_SIGNAL,
              EV_TYPE_MULTIPLE,
              EV_TYPE_PAR_MULTIPLE
            };
            break;
          // An interrupting boundary allows ERROR and CANCEL; the non-interrupting boundary below
          // drops both, and also COMPENSATION.
          case EV_TRIGGER_INT_BOUNDARY:
            selectionKeys = new List<string>
            {
              EV_TYPE_MESSAGE,
              EV_TYPE_TIMER,
              EV_TYPE_ESCALATION,
              EV_TYPE_CONDITIONAL,
              EV_TYPE_ERROR,
              EV_TYPE_CANCEL,
              EV_TYPE_COMPENSATION,
              EV_TYPE_SIGNAL,
              EV_TYPE_MULTIPLE,
              EV_TYPE_PAR_MULTIPLE
            };
            break;
          case EV_TRIGGER_NON_INT_BOUNDARY:
            selectionKeys = new List<string>
            {
              EV_TYPE_MESSAGE,
              EV_TYPE_TIMER,
              EV_TYPE_ESCALATION,
              EV_TYPE_CONDITIONAL,
              EV_TYPE_SIGNAL,
              EV_TYPE_MULTIPLE,
              EV_TYPE_PAR_MULTIPLE
            };
            break;
          // A throwing event allows NONE but not TIMER, CONDITIONAL or PAR_MULTIPLE, unlike the
          // catching sets.
          case EV_TRIGGER_THROWING:
            selectionKeys = new List<string>
            {
              EV_TYPE_NONE,
              EV_TYPE_MESSAGE,
              EV_TYPE_ESCALATION,
              EV_TYPE_LINK,
              EV_TYPE_COMPENSATION,
              EV_TYPE_SIGNAL,
              EV_TYPE_MULTIPLE
            };
            break;
          default:
            return baseSelection;
        }
      }
      else if (entity.Type.Equals(END_EV_TYPE))
      {
        string end_EventTriggerType = entity.GetAttribute(
          END_EV_TRIGGER_TYPE,
          CultureInfo.InvariantCulture)?.Value?.ToString();

        // End events are filtered only for the STD trigger, and this set alone includes TERMINATE.
        if (end_EventTriggerType == EV_TRIGGER_STD)
        {
          selectionKeys = new List<string>
          {
            EV_TYPE_NONE,
            EV_TYPE_MESSAGE,
            EV_TYPE_ESCALATION,
            EV_TYPE_ERROR,
            EV_TYPE_CANCEL,
            EV_TYPE_COMPENSATION,
            EV_TYPE_SIGNAL,
            EV_TYPE_MULTIPLE,
            EV_TYPE_TERMINATE
          };
        }
        else
        {
          return baseSelection;
        }
      }

      // Evaluated lazily and keeps the base order; for an STD end event, a base of NONE, TIMER,
      // TERMINATE gives NONE and TERMINATE.
      return baseSelection.Where(a => selectionKeys.Contains(a.Key));
    }
  }
}
