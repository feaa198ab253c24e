using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using DocumentFormat.OpenXml.Spreadsheet;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;

using Attribute = Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute;

namespace Evvitor.Plugin.XlsSerialization.XlsImport
{
  /// <summary>
  /// Imports content of an excel file body.
  /// </summary>
  internal class ExcelRowImporter
  {
    /// <summary>
    /// Import configuration.
    /// </summary>
    private readonly ImportConfiguration _configuration;

    /// <summary>
    /// Imported file data.
    /// </summary>
    private readonly ExcelFileImportConfiguration _excelFileImportConfiguration;

    /// <summary>
    /// Logging action.
    /// </summary>
    private readonly Action<TraceEventType, string, object[]> _log;

    /// <summary>
    /// Creates an instance of <see cref="ExcelRowImporter" />
    /// </summary>
    /// <param name="excelFileImportConfiguration">Imported file data.</param>
    /// <param name="configuration">importConfiguration</param>
    /// <param name="log">Logging action.</param>
    public ExcelRowImporter(ExcelFileImportConfiguration excelFileImportConfiguration, ImportConfiguration configuration, Action<TraceEventType, string, object[]> log)
    {
      _excelFileImportConfiguration = excelFileImportConfiguration;
      _configuration = configuration;
      _log = log;
    }

    /// <summary>
    /// Imports row data if possible, accumulates entities to store in to buffer storage,
    /// collects problems and writes log.
    /// </summary>
    /// <param name="createdEntities">List of created entities.</param>
    /// <param name="troubleMessages">List containing all trouble messages to add troubles to while importing current file.</param>
    /// <param name="row">Row to import.</param>
    public void ImportRow(List<IEntity> createdEntities, List<string> troubleMessages, Row row)
    {
      var uniqueAttributes = new HashSet<String>();
      var combinedProcessingRestult = CombinedValueProcessingResult.Undefined;
      // Only Cell children are taken, so the array index is the position among written cells, not
      // the spreadsheet column letter; value columns are located by each cell's reference.
      var cells = row.ChildElements.OfType<Cell>().ToArray();
      // Rows with fewer than three cells carry no editable column and are ignored without a
      // trouble message.
      if (cells.Length < 3)
      {
        return;
      }

      string currentOriginKey;
      IEntity bufferStorageCurrentEntity;
      ItemProcessingResult processingType;
      // The first cell holds the origin key; GetCellValue may return null for an unresolved shared
      // string.
      ReadOriginKeyCell(out currentOriginKey, out bufferStorageCurrentEntity, out processingType, GetCellValue(cells[0], 0, troubleMessages));

      if (bufferStorageCurrentEntity == null)
      {
        string troubleMessage =
          string.Format(
            "WARNING: Import file's row {0} has no entity to store the values in. Don't know how to import. Skip this row.",
            row.RowIndex.Value);
        LogWarning(troubleMessage);
        troubleMessages.Add(troubleMessage);
        return;
      }

      // The buffer entity's origin key is used here, so a row whose key was unknown gets the
      // freshly generated key and finds nothing unless that key happens to exist in the target
      // storage.
      IEntity targetStorageEntity = StorageUtility.LoadByOriginKey<IEntity>(_configuration.ContextToken.Context.Storage, bufferStorageCurrentEntity.OriginKey);

      if (targetStorageEntity == null)
      {
        string troubleMessage =
          string.Format(
            "ERROR: Import file's row {0} can not determine entity proxy in target storage. Don't know how to import entity. Skip row. (Hint: Don't mix export method like BPMN with a different import method like EPC.)",
            row.RowIndex.Value);
        LogError(troubleMessage);
        troubleMessages.Add(troubleMessage);
        // Unlike the warning above, a missing target entity stops the whole import by throwing
        // after the message is recorded.
        throw new StorageException(
          $"Unable to create entity proxy for entity '{StorageUtility.GetAttributeValue(bufferStorageCurrentEntity, "AT_NAME", _configuration.ContextToken.Context.DefaultDataCulture)}' with origin key {bufferStorageCurrentEntity.OriginKey} in target storage.");
      }

      ProxyBase targetStorageEntityProxy = ProxyBase.Get(_configuration.ContextToken.Context, targetStorageEntity);

      // A read-only item is still imported when it is released and either a new version can be
      // created or its last version is already in process; otherwise the row is dropped silently.
      if (_excelFileImportConfiguration.TargetStorageFacetView.DataSource.IsReadOnly(_configuration.ContextToken, targetStorageEntityProxy))
      {
        ReleaseCycleBehaviourBase releaseBehaviour = _configuration.ContextToken.Context.Behaviours.ReleaseBehaviour;
        var projectedEntity = releaseBehaviour.GetLastVersionEntity(targetStorageEntityProxy.PrimaryEntity, _configuration.TargetContextToken);

        // The && binds tighter than ||: the row is skipped if not released, or if no new version
        // can be made and no in-process last version exists.
        if (!releaseBehaviour.IsInStateCategoryReleased(targetStorageEntityProxy.PrimaryEntity) ||
            !releaseBehaviour.CanCreateNewVersion(targetStorageEntityProxy.PrimaryEntity) && (projectedEntity == null || !releaseBehaviour.IsInStateInProcess(projectedEntity)))
        {
          return;
        }
      }

      ProxyBase sourceStorageEntityProxy = GetSourceStorageEntityProxy(troubleMessages, row, bufferStorageCurrentEntity);

      // Taken from the cell reference, or incremented when a cell has none, so the fourth column is
      // looked up as column 4 in ColumnMetaDataList; the first three columns are never treated as values.
      int colimnCounter = 0;
      foreach (Cell cell in cells)
      {
        colimnCounter = cell.CellReference != null && cell.CellReference.HasValue ? GetColumnIndex(cell.CellReference.Value) : colimnCounter + 1;
        if (colimnCounter <= 3)
        {
          continue;
        }
        ColumnMetaData columnMetaData;
        FacetViewProperty adjustedSourceFacetViewProperty;
        if (!VerifyCell(troubleMessages, row, sourceStorageEntityProxy, colimnCounter, out columnMetaData, out adjustedSourceFacetViewProperty))
        {
          continue;
        }

        string cellValueText = GetCellValue(cell, colimnCounter, troubleMessages);

        RelatedContextBase relatedContext = adjustedSourceFacetViewProperty.GroupItem as RelatedContextBase;

        if (relatedContext != null)
        {
          bool storageChanged;
          bool importdataChanged;

          ImportRelatedContext(row, bufferStorageCurrentEntity, targetStorageEntityProxy, sourceStorageEntityProxy, cellValueText, columnMetaData, relatedContext, out storageChanged, out importdataChanged);

          // Only with PreferChangesFrom.ImportData does a link cell mark the item changed; any
          // other setting leaves processingType as it was.
          if (!(storageChanged && _configuration.PreferChangesFrom == PreferChangesFrom.Storage) && (_configuration.PreferChangesFrom == PreferChangesFrom.Excel) && (storageChanged || importdataChanged))
          {
            processingType = ItemProcessingResult.ItemAttributesChanged;
          }
        }
        else if (adjustedSourceFacetViewProperty.GroupItem is Attribute)
        {
          string value = cellValueText;
          if (processingType == ItemProcessingResult.ItemAdded)
          {
            // An attribute cell in a row whose origin key was not found aborts the whole import.
            throw new InvalidOperationException("Cannot add new elements.");
          }

          var attributeImporter = new EntityAttributeImporter(bufferStorageCurrentEntity, sourceStorageEntityProxy, (int)row.RowIndex.Value,
           columnMetaData, targetStorageEntityProxy, _configuration, _log);
          // Both results are passed by ref so each attribute column can raise the row's state for
          // later columns and for the final store or delete decision.
          attributeImporter.ImportEntityAttribute(value,  ref combinedProcessingRestult,  ref processingType, troubleMessages, uniqueAttributes);
        }
        else
        {
          string troubleMessage =
          string.Format(
            "WARNING: Import file's row {0} column {1} has unknown data type. Don't know how to import. Continue anyway.",
            row.RowIndex.Value, colimnCounter);
          LogWarning(troubleMessage);
          troubleMessages.Add(troubleMessage);
        }
      }

      // New items are stored with their dependencies; untouched items are dropped from the buffer
      // storage and from the changed set so they are not written back.
      if (processingType == ItemProcessingResult.ItemAdded)
      {
        _excelFileImportConfiguration.ToCopyDataStorage.StoreWithDependencies(bufferStorageCurrentEntity);
        createdEntities.Add(bufferStorageCurrentEntity);
      }
      else if (processingType == ItemProcessingResult.ItemUnchanged)
      {
        _excelFileImportConfiguration.ToCopyDataStorage.Delete(bufferStorageCurrentEntity.PrimaryKey);
        _excelFileImportConfiguration.ChangedEntities.Remove(currentOriginKey);
      }
    }

    /// <summary>
    ///  Returned the decoded shared string of cells that have shared string reference.
    /// </summary>
    /// <param name="cell">Cell object to get decoded value from</param>
    /// <param name="index">Current Column index</param>
    /// <param name="troubleMessages">List containing all trouble messages to add troubles to while importing current file.</param>
    private string GetCellValue(Cell cell, int index, List<string> troubleMessages)
    {
      var cellValueText = cell.InnerText;
      // Only shared-string cells are decoded; inline and numeric cells return their raw inner
      // text.
      if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
      {
        // Without a shared string table the index text itself is returned as the value.
        if (_excelFileImportConfiguration.SharedStringTable != null)
        {
          cellValueText = XlsImporter.GetSharedString(_excelFileImportConfiguration.SharedStringTable, cellValueText);
          if (cellValueText == null)
          {
            var row = cell.Parent as Row;
            string troubleMessage =
            string.Format(
              "WARNING: Import file's row {0} column {1} has a shared string reference, that can't be resolved. Don't know how to import. Continue anyway.",
              row.RowIndex.Value, index);
            LogWarning(troubleMessage);
            troubleMessages.Add(troubleMessage);
            // Null tells the caller the value is unknown, which differs from an empty cell.
            return null;
          }
        }
      }
      return cellValueText;
    }

    /// <summary>
    /// Returns entity proxy from source storage. If none can been determined in the source storage, this method logs an
    /// appropriate trouble message and throws an exception.
    /// </summary>
    private ProxyBase GetSourceStorageEntityProxy(List<string> troubleMessages, Row row, IEntity bufferStorageCurrentEntity)
    {
      ProxyBase sourceStorageEntityProxy = _configuration.SourceDataSource.GetProxy(_configuration.SourceContextToken, bufferStorageCurrentEntity.OriginKey);
      if (sourceStorageEntityProxy == null)
      {
        string troubleMessage2 =
          string.Format(
            "ERROR: Import file's row {0} can not determine entity proxy in source storage. Don't know how to import entity. Skip row. (Hint: Don't mix export method like BPMN with a different import method like EPC.)",
            row.RowIndex.Value);
        LogError(troubleMessage2);
        troubleMessages.Add(troubleMessage2);
        throw new StorageException(
          $"Unable to create entity proxy for entity '{StorageUtility.GetAttributeValue(bufferStorageCurrentEntity, "AT_NAME", _configuration.ContextToken.Context.DefaultDataCulture)}' with origin key {bufferStorageCurrentEntity.OriginKey} in source storage.");
      }
      return sourceStorageEntityProxy;
    }

    /// <summary>
    /// Imports the related context cell and determines whether the storage or the import data changed.
    /// see: <see cref="RelatedEntityPostProcessing"/>
    /// </summary>
    private void ImportRelatedContext(Row row, IEntity bufferStorageCurrentEntity, ProxyBase targetStorageEntityProxy, ProxyBase sourceStorageEntityProxy, string cellValueText, ColumnMetaData columnMetaData, RelatedContextBase relatedContext, out bool storageChanged, out bool importdataChanged)
    {
      // One post-processing record is kept per source origin key, so every link column of the same
      // item adds to the record made for its first such column, keeping that column's row and
      // title.
      RelatedEntityPostProcessing relatedEntityPostProcessing = _configuration.RelatedEntitiesPostProcessingMap.GetOrAdd(sourceStorageEntityProxy.OriginKey, _ => new RelatedEntityPostProcessing(
        sourceStorageEntityProxy,
        targetStorageEntityProxy,
        row.RowIndex.Value,
        sourceStorageEntityProxy.Name,
        sourceStorageEntityProxy.ElementType.GetLocalizedDisplayName(_configuration.ContextToken.Context.Storage),
        columnMetaData.Title));

      string massdataRelatedContextAttributeValue = relatedEntityPostProcessing.GetMassDataRelatedContextApplicationAttributeValue(_configuration.SourceContext.Storage, relatedContext);

      relatedEntityPostProcessing.RelatedContextMetaData.Add(new Tuple<RelatedContextBase, string, string>(relatedContext, cellValueText, massdataRelatedContextAttributeValue));

      // This proxy is read again from the target data source by origin key; a null result reaches
      // the getter as is.
      ProxyBase targetStorageProxy = _configuration.TargetDataSource.GetProxy(_configuration.TargetContextToken, bufferStorageCurrentEntity.OriginKey);
      string targetStorageContent = null;
      FacetViewProperty adjustedTargetFacetViewProperty = columnMetaData.AdjustedTargetFacetViewProperty;
      RelatedContext targetStorageRelatedContext;
      if (adjustedTargetFacetViewProperty != null &&
        ((targetStorageRelatedContext = adjustedTargetFacetViewProperty.Getter?.Invoke(targetStorageProxy, _configuration.TargetContextToken) as RelatedContext) != null))
      {
        // Links are flattened into "originKey:title" pairs joined by "; ", with grouped entries
        // expanded to their children, e.g. two links give "k1:A; k2:B".
        targetStorageContent = string.Join("; ", targetStorageRelatedContext.ItemsSource.SelectMany(e =>
                string.IsNullOrWhiteSpace(e.GroupKey)
                ? (e.EntityOriginKey + ":" + e.Title).YieldThis()
                : e.ChildAdapters.Select(c => c.EntityOriginKey + ":" + c.Title)));
      }

      HashSet<string> sourceMissingContent;
      HashSet<string> missingTargetContent;
      RelatedEntityPostProcessing.ReduceRelatedContextListsWithGuidOnTitleAndGuidOnTitle(massdataRelatedContextAttributeValue, targetStorageContent, out sourceMissingContent, out missingTargetContent);

      // Compares mass data with current target storage; any entry missing on either side counts as
      // a storage change.
      storageChanged = sourceMissingContent.Count > 0 || missingTargetContent.Count > 0;

      HashSet<string> sourceMissingImportContent;
      HashSet<string> missingTargetImportContent;
      // Compares the cell text with mass data to detect edits made in the file.
      RelatedEntityPostProcessing.ReduceRelatedContextListsWithTitleAndGuidOnTitle(cellValueText, massdataRelatedContextAttributeValue, out sourceMissingImportContent, out missingTargetImportContent);

      importdataChanged = sourceMissingImportContent.Count > 0 || missingTargetImportContent.Count > 0;
    }

    /// <summary>
    /// This function calculates if an import file cell can be edited or changed.
    /// </summary>
    /// <param name="sourceStorageEntityProxy">Entity from which the corresponding column has been exported.</param>
    /// <param name="adjustedSourceFacetViewProperty">Meta data for current import file cell.</param>
    /// <returns>Returns true if the attribute can be changed.</returns>
    private bool IsEditableProperty(ProxyBase sourceStorageEntityProxy, FacetViewProperty adjustedSourceFacetViewProperty)
    {
      IAttributeType type;
      bool isAttributeProperty = adjustedSourceFacetViewProperty.IsAttribute(_configuration.SourceContext, out type);
      // The attribute type is resolved against the method only when a type name is known.
      var entityAttribute = type?.Name is null ? null : _configuration.SourceContext.Method?.GetAttributeTypeRef(sourceStorageEntityProxy.PrimaryEntity, type.Name);

      var getValueProperty = isAttributeProperty && entityAttribute != null;
      var isMultiValue = entityAttribute != null && entityAttribute.Kind == KindType.MultiValue;

      var isMultiLineMultiValueAttribute = type?.DataType == AttributeDataType.MultiLineText;
      // Attribute columns are read-only when the entity has no such attribute, or when it is
      // multi-value or multiline text.
      if (isAttributeProperty && (!getValueProperty || isMultiValue || isMultiLineMultiValueAttribute))
      {
        return false;
      }

      var entityLink = adjustedSourceFacetViewProperty.GroupItem as RelatedContextBase;
      if (entityLink != null)
      {
        if (entityLink.ReadOnly)
        {
          return false;
        }
        // A link column stays editable when any one of adding, adding new or removing is allowed.
        if (!(entityLink.CanAdd(_configuration.SourceContextToken, sourceStorageEntityProxy) ||
              entityLink.CanAddNew ||
              entityLink.CanRemove(_configuration.SourceContextToken, sourceStorageEntityProxy)))
        {
          return false;
        }
      }

      var applicationAttribute = adjustedSourceFacetViewProperty.GroupItem as ApplicationAttribute;
      // Application attributes with a disabled editor are never imported.
      if (applicationAttribute != null && applicationAttribute.IsEditorDisabled)
      {
        return false;
      }

      return true;
    }

    private void LogError(string troubleMessage)
    {
      _log(TraceEventType.Error, troubleMessage, null);
    }

    private static int GetColumnIndex(string cellReference)
    {
      int index = 0;
      foreach (char c in cellReference)
      {
        if (!char.IsLetter(c))
        {
          break;
        }
        index = index * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
      }
      return index;
    }

    private void LogWarning(string troubleMessage)
    {
      _log(TraceEventType.Warning, troubleMessage, null);
    }

    /// <summary>
    /// Gets the cell buffer storage entity contained in origin key cell,if no buffer storage entity existed , initialize an empty entity buffer storage.
    /// </summary>
    /// <param name="currentOriginKey">current origin key to return</param>
    /// <param name="bufferStorageCurrentEntity">buffer storage entity containing values imported</param>
    /// <param name="processingType">Granular record about ItemProcessingResult, it determines if created entity.</param>
    /// <param name="cellValueText">Current cell value to add to current entry buffer entity.</param>
    private void ReadOriginKeyCell(out string currentOriginKey, out IEntity bufferStorageCurrentEntity, out ItemProcessingResult processingType, string cellValueText)
    {
      currentOriginKey = cellValueText;
      // A key listed in ChangedEntities reuses that buffered entity and starts as unchanged; any
      // other key, including null, gets a new transient item.
      if (_excelFileImportConfiguration.ChangedEntities != null && _excelFileImportConfiguration.ChangedEntities.ContainsKey(currentOriginKey))
      {
        bufferStorageCurrentEntity = _excelFileImportConfiguration.ChangedEntities[currentOriginKey];
        processingType = ItemProcessingResult.ItemUnchanged;
      }
      else
      {
        bufferStorageCurrentEntity = _excelFileImportConfiguration.ToCopyDataStorage.CreateTransientItem(ItemKind.OBJ);
        processingType = ItemProcessingResult.ItemAdded;
        // The new item receives its own origin key, which replaces the cell value as
        // currentOriginKey.
        bufferStorageCurrentEntity.EnsureOriginKey();
        currentOriginKey = bufferStorageCurrentEntity.OriginKey;
      }
    }

    /// <summary>
    /// Make sure that all prerequisites are available.
    /// This includes an existing meta data column and an existing property that can be edited.
    /// </summary>
    /// <param name="troubleMessages">List containing all trouble messages to update if trouble is detected.</param>
    /// <param name="row">Current imported row instance.</param>
    /// <param name="sourceStorageEntityProxy">Entity from which the corresponding column has been exported.</param>
    /// <param name="cellIndexer">Current cell column indexer, used in case we have to report trouble.</param>
    /// <param name="columnMetaData">Meta data for current import file cell.</param>
    /// <param name="adjustedSourceFacetViewProperty">Meta data property for current import file cell, may be null if not had been set.</param>
    private bool VerifyCell(List<string> troubleMessages, Row row, ProxyBase sourceStorageEntityProxy, int cellIndexer, out ColumnMetaData columnMetaData, out FacetViewProperty adjustedSourceFacetViewProperty)
    {
      adjustedSourceFacetViewProperty = null;
      // Columns are keyed by the 1-based column number passed in.
      if (!_excelFileImportConfiguration.ColumnMetaDataList.TryGetValue(cellIndexer, out columnMetaData))
      {
        string troubleMessage =
          string.Format(
            "WARNING: Import file's row {0} column {1} has no matching meta data. Don't know how to import value. Continue anyway.",
            row.RowIndex.Value, cellIndexer);
        LogWarning(troubleMessage);
        troubleMessages.Add(troubleMessage);
        return false;
      }

      var sourceFacetViewProperty = columnMetaData.AdjustedSourceFacetViewProperty;
      if (sourceFacetViewProperty == null)
      {
        string troubleMessage =
          string.Format(
            "WARNING: Import file's row {0} column {1} has no data type property. Don't know how to import value. Continue anyway.",
            row.RowIndex.Value, cellIndexer);
        LogWarning(troubleMessage);
        troubleMessages.Add(troubleMessage);
        return false;
      }

      adjustedSourceFacetViewProperty = sourceFacetViewProperty;
      // The property is returned even when not editable, but the caller skips the cell on false.
      return IsEditableProperty(sourceStorageEntityProxy, adjustedSourceFacetViewProperty);
    }
  }
}
