/*
 * Checks a diagram's linked items for consolidation candidates and writes its findings to the
 * report log, returning false on every path. It uses the type filter and the IsValidMaster and
 * IsValidSlave checks inherited from the base class. Linked items are first narrowed by type, then
 * a master is chosen, then the slaves are gathered. The counts of master and slaves decide which
 * message is written, with one log entry per affected item.
 */
#define DEBUG_LOG

#region NAMESPACES

using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

#endregion

// ReSharper disable once CheckNamespace
namespace Evvitor.Plugin.AmlSerialization.Converter
  {
  /// <inheritdoc />
  internal class CheckConsolidatableLinkedItems : ConsolidateLinkedItems
    {
    #region PROPERTIES

    /// <summary>
    /// Group name shared by every log entry this check writes.
    /// </summary>
    private const string GROUP__CHECK_CONSOLIDATABLE_LINKED_ITEMS = "Check for multiple (super-ordinated) linked items to consolidate";
    /// <summary>
    /// {0} is the diagram's debugging name, {1} its type and {2} the number of linked items after
    /// type filtering; used as a warning when no master is found.
    /// </summary>
    private const string MESSAGE__CANCELLATION = "Probably incomplete (super-ordinated) linked items consolidation on diagram '{0}' of type '{1}' with {2} linked item(s). No master item has been found.";
    /// <summary>
    /// Used when a master exists but at least one other item is not a slave.
    /// </summary>
    private const string MESSAGE__INCOMPLETE = "Probably incomplete (super-ordinated) linked items consolidation on diagram '{0}' of type '{1}' with {2} linked item(s). Not all (super-ordinated) linked items can be assigned as master item or as slave item.";
    /// <summary>
    /// Used as information when the master and slaves together cover every linked item.
    /// </summary>
    private const string MESSAGE__MATCH = "Found multiple (super-ordinated) linked items to consolidate on diagram '{0}' of type '{1}' with {2} linked item(s). Check how to prevent this in future.";

    #endregion

    #region CONTRUCTORS

    /// <inheritdoc />
    public CheckConsolidatableLinkedItems(AmlOperationSetting settings) : base(settings)
      { }


    #endregion

    #region METHODS

    /// <inheritdoc />
    public override Boolean Run(IEntity entity, ConverterOptions options)
      {
      // Any entity that is not a diagram is ignored.
      if (!(entity is IDiagram)) return false;
      IDiagram diagram = (IDiagram)entity;

      // An empty type filter means every linked item is considered. The query is deferred, so each
      // later Count, FirstOrDefault or foreach calls GetLinkedItems again and reapplies the
      // filter.
      IEnumerable<IItem> linkedItems = _consolidatableItemTypes.IsNotEmpty() ? diagram.GetLinkedItems().Where(i => _consolidatableItemTypes.Contains(i.Type)) : diagram.GetLinkedItems();
      // Zero or one item leaves nothing to consolidate.
      if (linkedItems.OneOrEmpty()) return false;

      //At least two linked items do exist

      IItem masterItem = linkedItems.FirstOrDefault(x => IsValidMaster(x));
      // The relaxed master check (second argument true) is tried only when no item passes the
      // strict one; in both cases the first match in enumeration order wins.
      if (masterItem == null) masterItem = linkedItems.FirstOrDefault(x => IsValidMaster(x, true));

      // The master is excluded so it is not counted as its own slave; this query is also deferred
      // and is re-evaluated by every Count and Contains below.
      IEnumerable<IItem> slaveItems = linkedItems.Where(x => IsValidSlave(x) && !x.Equals(masterItem));

      // True when there is no master, or when every item other than the master is a slave.
      // Example: 4 linked items with a master and 3 slaves give 3 + 1 >= 4, so this branch runs.
      if (masterItem == null || slaveItems.Count() + 1 >= linkedItems.Count())
        {
        // The cancellation text is chosen when there is no master, and the match text otherwise.
        String generalText = String.Format(masterItem == null ? MESSAGE__CANCELLATION : MESSAGE__MATCH, StorageUtility.TryGetDebuggingName(diagram), diagram.Type, linkedItems.Count());

        Int32 ctr = 0;
        foreach (IItem i in linkedItems)
          {
          ctr++;
          // Every item, the master included, gets its own entry: a warning tagged NoMaster_n
          // without a master, otherwise information tagged Match_n. The master fields stay
          // "[missing]" here.
          options?.ReportLog?.Log(masterItem == null ? ReportLogType.Warning : ReportLogType.Information, GROUP__CHECK_CONSOLIDATABLE_LINKED_ITEMS, generalText, new ReportLogMessageProperty("Classification", masterItem == null
              ? $"NoMaster_{ctr}"
              : $"Match_{ctr}"), new ReportLogMessageProperty("RunTimeType", StorageUtility.GetEntityTypeDebuggingName(diagram)), new ReportLogMessageProperty("EntityType", diagram.Type), new ReportLogMessageProperty("Kind", "[missing]"), new ReportLogMessageProperty("OriginKey", diagram.OriginKey), new ReportLogMessageProperty("OriginApp", diagram.OriginApp), new ReportLogMessageProperty("Name", StorageUtility.GetDebuggingName(diagram)), new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(diagram)), new ReportLogMessageProperty("MasterType", "[missing]"), new ReportLogMessageProperty("MasterKind", "[missing]"), new ReportLogMessageProperty("MasterOriginKey", "[missing]"), new ReportLogMessageProperty("MasterName", "[missing]"), new ReportLogMessageProperty("OmittedType", i.Type), new ReportLogMessageProperty("OmittedKind", i.Kind.ToString()), new ReportLogMessageProperty("OmittedOriginKey", i.OriginKey), new ReportLogMessageProperty("OmittedName", StorageUtility.TryGetDebuggingName(i)));
          }

        // Without a master, the incomplete branch below would read masterItem's members, so the
        // method stops here.
        if (masterItem == null) return false;
        }

      // This is reached only with a master, and it excludes the match case above. Example: 4 items
      // with a master and 2 slaves give 2 + 1 < 4, so the one remaining item and the two slaves
      // are logged.
      if (slaveItems.Count() + 1 < linkedItems.Count())
        {
        String generalText = String.Format(MESSAGE__INCOMPLETE, StorageUtility.TryGetDebuggingName(diagram), diagram.Type, linkedItems.Count());

        Int32 ctr = 0;
        // Separate counters give each classification its own numbering from 1.
        Int32 slaveCounter = 0;
        foreach (IItem i in linkedItems)
          {
          // This picks out items that are neither slaves nor the master; the master itself falls
          // through both branches and is not logged.
          if (!slaveItems.Contains(i) && i != masterItem)
            {
            ctr++;
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__CHECK_CONSOLIDATABLE_LINKED_ITEMS, generalText, new ReportLogMessageProperty("Classification", $"LinkedItemNeitherSlaveNorMaster_{ctr}"), new ReportLogMessageProperty("RunTimeType", StorageUtility.GetEntityTypeDebuggingName(diagram)), new ReportLogMessageProperty("EntityType", diagram.Type), new ReportLogMessageProperty("Kind", "[missing]"), new ReportLogMessageProperty("OriginKey", diagram.OriginKey), new ReportLogMessageProperty("OriginApp", diagram.OriginApp), new ReportLogMessageProperty("Name", StorageUtility.GetDebuggingName(diagram)), new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(diagram)), new ReportLogMessageProperty("MasterType", masterItem.Type), new ReportLogMessageProperty("MasterKind", masterItem.Kind.ToString()), new ReportLogMessageProperty("MasterOriginKey", masterItem.OriginKey), new ReportLogMessageProperty("MasterName", StorageUtility.TryGetDebuggingName(masterItem)), new ReportLogMessageProperty("OmittedType", i.Type), new ReportLogMessageProperty("OmittedKind", i.Kind.ToString()), new ReportLogMessageProperty("OmittedOriginKey", i.OriginKey), new ReportLogMessageProperty("OmittedName", StorageUtility.TryGetDebuggingName(i)));
            }
          else if (i != masterItem)
            {
            // Slaves are logged as warnings too, so the whole incomplete set can be reviewed
            // together.
            slaveCounter++;
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__CHECK_CONSOLIDATABLE_LINKED_ITEMS, generalText, new ReportLogMessageProperty("Classification", $"LinkedItemIsSlaveOrInvalid_{slaveCounter}"), new ReportLogMessageProperty("RunTimeType", StorageUtility.GetEntityTypeDebuggingName(diagram)), new ReportLogMessageProperty("EntityType", diagram.Type), new ReportLogMessageProperty("Kind", "[missing]"), new ReportLogMessageProperty("OriginKey", diagram.OriginKey), new ReportLogMessageProperty("OriginApp", diagram.OriginApp), new ReportLogMessageProperty("Name", StorageUtility.GetDebuggingName(diagram)), new ReportLogMessageProperty("Diagram path", MountUnallocatedProcess.Path(diagram)), new ReportLogMessageProperty("MasterType", masterItem.Type), new ReportLogMessageProperty("MasterKind", masterItem.Kind.ToString()), new ReportLogMessageProperty("MasterOriginKey", masterItem.OriginKey), new ReportLogMessageProperty("MasterName", StorageUtility.TryGetDebuggingName(masterItem)), new ReportLogMessageProperty("SlaveType", i.Type), new ReportLogMessageProperty("SlaveKind", i.Kind.ToString()), new ReportLogMessageProperty("SlaveOriginKey", i.OriginKey), new ReportLogMessageProperty("SlaveName", StorageUtility.TryGetDebuggingName(i)));
            }
          }
        }

      // The result is the same whether or not anything was reported.
      return false;
      }

    #endregion
    }
  }
