/*
 * Checks storage content against the method held in the application-layer context. It deletes
 * entities whose type the method does not know, deletes attributes the method does not allow for
 * their entity type, and re-stores attributes that must be culture-invariant. Run walks seven
 * entity interfaces, and PerformForEntity sends each entity to HandleItem, HandleShape or
 * HandleEntity. Each change is recorded twice: a per-message counter in
 * _countSimilarMessagesByEntityType and a property list in _reportLog. WriteLog flushes and clears
 * both buffers, but the single-entity Run overload never calls it, so its records wait for a later
 * flush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using ItemKind = Evvitor.Base.Framework.ItemKind;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
  public partial class DropNonMethodEntitiesAndAttributes :
    CustomOperationBase
  {
    /// <summary>
    /// Group title for every report-log warning that WriteLog writes.
    /// </summary>
    private const string GROUP__DROP_NON_METHOD_ENTITIES_AND_ATTRIBUTES = "Drop non method entities and attributes.";
    private const string MESSAGE__SHAPE_REPLACED = "Shape with Type '{0}' and OriginKey '{1}' in diagram '{2}' of type '{3}' replaced with Type '{4}'.";
    private const string MESSAGE__SHAPE_DROPED = "Shape with Type '{0}' and OriginKey '{1}' in diagram '{2}' of type '{3}' dropped.";
    /// <summary>
    /// WriteLog fills {0} with the entity type, {1} with the attribute type, {2} with a fixed
    /// reason in parentheses and {3} with a running counter such as "2./5".
    /// </summary>
    private const string MESSAGE__METHOD_VALIDATION__ATTRIBUTE = "For entity with type '{0}' the attribute with type '{1}' is methodically not allowed {2} and has been deleted {3} time(s).\t0: EntityType; 1:Attribute Type; 2:count of deleted entities.";
    /// <summary>
    /// WriteLog fills {0} with the entity type, {1} with the reason in parentheses or an empty
    /// string, and {2} with a running counter such as "1./3".
    /// </summary>
    private const string MESSAGE__METHOD_VALIDATION__ENTITY = "The entity of type '{0}' is methodically not allowed {1} and has been deleted {2} time(s).\t0: EntityType; 1:count of deleted entities";

    /// <summary>
    /// Report entries grouped by (entity type, step id, message id, attribute type, reason). Each
    /// inner list holds the properties of one dropped entity or attribute, and a null attribute
    /// type (Item4) marks an entity-level entry.
    /// </summary>
    private readonly Dictionary<Tuple<string, string, string, string, string>, List<List<ReportLogMessageProperty>>>
      _reportLog = new Dictionary<Tuple<string, string, string, string, string>, List<List<ReportLogMessageProperty>>>();

    private readonly AmlOperationSetting _settings;

    /// <summary>
    /// Key is the full summary text built by LogType and value is how often that exact text
    /// occurred since the last WriteLog.
    /// </summary>
    private Dictionary<string, int> _countSimilarMessagesByEntityType = new Dictionary<string, int>();

    #region Constructors

    public DropNonMethodEntitiesAndAttributes(AmlOperationSetting operationSetting)
    {
      _settings = operationSetting;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Returns "???" for a null item and "???/$FREE_TEXT$" when the Kind's text is blank.
    /// </summary>
    public static string ItemKindInfo(IItem item)
    {
      if (item == null)
        return "???";
      return !string.IsNullOrWhiteSpace(item.Kind.ToString()) ? item.Kind.ToString() : "???/$FREE_TEXT$";
    }

    /// <summary>
    /// Example: an item with null Type and Kind CXN yields "[missing]==&gt;CXN-Item", or "CXN-Item"
    /// when suppressMissingHint is true.
    /// </summary>
    public static string ItemTypeInfo(IItem item, bool suppressMissingHint = false)
    {
      if (item == null)
        return "???";
      return !string.IsNullOrWhiteSpace(item.Type)
        ? item.Type
        : (!suppressMissingHint ? "[missing]==>" : "") + ItemKindInfo(item) + "-Item";
    }

    /// <summary>
    /// Passes true to ItemTypeInfo so the hint appears only once. A shape and item both without a
    /// type, of kind CXN, give "[missing]==&gt;CXN-Item-Shape".
    /// </summary>
    public static string ShapeTypeInfo(IShape shape, bool suppressMissingHint = false)
    {
      if (shape == null)
        return "???";
      return !string.IsNullOrWhiteSpace(shape.Type)
        ? shape.Type
        : (!suppressMissingHint ? "[missing]==>" : "") + ItemTypeInfo(shape.Item, true) + "-Shape";
    }

    #endregion

    #region CustomOperationBase Methods

    /// <summary>
    /// Returns true if any entity or attribute was deleted or rewritten in any of the seven type
    /// passes.
    /// </summary>
    public override bool Run(IStorage storage, ConverterOptions options)
    {
      //validate the complete aml
      var result = false;

      // Without a method in the application-layer context no entity is examined and false is
      // returned.
      var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
      if (method != null)
        foreach (var type in new[]
        {
          typeof(IItem),
          typeof(IDiagram),
          typeof(IShape),
          typeof(ILane),
          typeof(IFile),
          typeof(IUser),
          typeof(IUserGroup)
        })
        {
          // The list is taken once per type, before any deletion in the loop below.
          var entities = storage.FindEntities(new[] { type }).ToList();
          LoggingUtility.LogInformation(options.EventLog, 0,
            "DropNonMethodEntitiesAndAttributes: Process {0} entities of type {1}", entities.Count, type.Name);

          foreach (var entity in entities)
          {
            // LogReport records entity.OriginKey, so the key is ensured before the entity is
            // handled.
            _ = entity.EnsureOriginKey();
            // A null type becomes an empty string so the method lookups receive a non-null key.
            var typeEntity = entity.Type ?? string.Empty;

            if (PerformForEntity(storage, method, entity, typeEntity, options))
              result = true;
          }

          // Flushing after each type numbers report entries per type, because WriteLog clears both
          // buffers.
          WriteLog(options);
        }

      return result;
    }

    /// <summary>
    /// Handles one entity with the same rules, but leaves the log buffers unflushed.
    /// </summary>
    public override bool Run(IEntity entity, ConverterOptions options)
    {
      var context = entity.Storage;
      var type = entity.Type ?? string.Empty;
      var result = false;

      // As in the storage overload, the single entity is only handled when a method is present.
      var method = entity.Storage.GetFromApplicationLayerStorage(als => als.Context.Method);

      if (method != null && PerformForEntity(context, method, entity, type, options))
        result = true;

      return result;
    }

    #endregion

    #region private Methods

    /// <summary>
    /// Yields the trimmed debugging name of the shape's item. If there is no item, or the name is
    /// blank, the fallback is returned.
    /// </summary>
    private string GetItemDebuggingNameOrFallback(IShape shape, string fallback)
    {
      var value = shape.Item?.TryGetDebuggingName(true).Trim();
      return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>
    /// Used for diagrams, lanes, files, users and user groups. It returns true when it deleted or
    /// rewrote something, or otherwise passes through the incoming result.
    /// </summary>
    private bool HandleEntity<TEntity>(IStorage context, bool result, IMethod method, TEntity entity, string type)
      where TEntity : IEntity
    {
      if (method.FindEntityType(type) == null)
      {
        var message = "entity type not part of the method";

        var entityItemKindInfo = entity is IItem ? ((IItem)entity).Kind.ToString() : "";
        // Builds text such as "Item kind: 'CXN'; Item name: 'A'". A blank debugging name becomes
        // "[missing]".
        var details =
          (!string.IsNullOrWhiteSpace(entityItemKindInfo) ? "Item kind: '" + entityItemKindInfo + "'; " : "") +
          "Item name: '" +
          (!string.IsNullOrWhiteSpace(entity?.TryGetDebuggingName(true).Trim())
            ? entity?.TryGetDebuggingName(true).Trim()
            : "[missing]") + "'";

        if (entity is IItem item && item.Kind == ItemKind.CXN)
        {
          details += (item.GetSourceItems().IsNotEmpty()
              ? "; Source item type: '" + item.GetSourceItems().FirstOrDefault()?.Type + "'"
              : "") +
            (item.GetTargetItems().IsNotEmpty()
              ? "; Target item type: '" + item.GetTargetItems().FirstOrDefault()?.Type + "'"
              : "");
        }
        else if (entity is ILane lane)
        {
          // Lane details name the parent diagram's type and name, or state that there is none.
          details +=
            "; Item type: 'Lane'" +
            ((lane.Diagram == null)
              ? "; No parent diagram."
              : (";  Diagram type: '" + lane.Diagram?.Type + "'Diagram name: '" +
                 lane.Diagram?.TryGetDebuggingName(true).Trim() + "'"));
        }

        // For items, the shape count is reported as the usage count.
        if (entity is IItem item2)
          details += item2.GetShapes().IsNotEmpty()
            ? "; Usage count: " + item2.GetShapes().Count()
            : "; Has no shapes.";

        // Both logs read the entity's type, name and origin key, so they run before the entity is
        // deleted.
        LogType(entity, message);
        LogReport(entity, Id, type, null, message, details);

        result = true;
        context.Delete(entity.PrimaryKey);
      }
      else
      {
        var message = "attribute type not part of the method";
        foreach (var attribute in entity.GetAttributes(null, null))
        {
          var attributeType = attribute.Type ?? string.Empty;

          // Attributes whose type starts with "application/", and dynamic attribute types, are
          // never checked. Any other attribute is deleted if the method does not know it globally
          // or does not allow it for this entity type.
          if (!attributeType.StartsWith("application/") &&
              !entity.GetAllDynamicAttributeTypes().ContainsKey(attributeType))
            if (!method.AttributeTypes.ContainsKey(attributeType) ||
                !method.FindEntityType(type).AttributeTypes.ContainsKey(attributeType))
            {
              LogType(attribute, message);
              LogReport(entity, Id, attributeType, attribute, message);
              context.Delete(attribute.PrimaryKey);
              result = true;
            }
            else if (attribute.Culture.LCID != CultureInfo.InvariantCulture.LCID
                     && method.GetAttributeType(attribute.Type).IsInvariantCulture)
            {
              LogType(attribute, "attribute type is not in invariant culture as it should it be");
              LogReport(entity, Id, attributeType, attribute, "attribute type is not in invariant culture as it should it be");
              // The invariant copy is written first so the value survives deleting the original.
              _ = entity.SetAttributeValue(attribute.Type, CultureInfo.InvariantCulture, attribute.Value);
              context.Delete(attribute.PrimaryKey);
              result = true;
            }
        }
      }

      return result;
    }

    /// <summary>
    /// An item type unknown to the method removes the item itself. For any kind other than CXN,
    /// every item from GetTargetItems and GetSourceItems is also deleted, and Distinct keeps one
    /// deletion per item.
    /// </summary>
    private bool HandleItem(IStorage context, bool result, IMethod method, IEntity entity, string type)
    {
      var item = (IItem)entity;
      if (!method.ItemTypes.ContainsKey(type))
      {
        if (item.Kind != ItemKind.CXN)
          foreach (var otherItem in item.GetTargetItems().Concat(item.GetSourceItems()).Distinct())
            context.Delete(otherItem.PrimaryKey);

        var message = "item type not part of the method";
        var details = "Item kind: '" + item.Kind.ToString() + "'; Item name: '" +
                      (!string.IsNullOrWhiteSpace(item?.TryGetDebuggingName(true).Trim())
                        ? item?.TryGetDebuggingName(true).Trim()
                        : "[missing]") + "'";

        // Only CXN items report their first source and first target item types.
        if (item.Kind == ItemKind.CXN)
          details += (item.GetSourceItems().IsNotEmpty()
              ? "; Source item type: '" + item.GetSourceItems().FirstOrDefault()?.Type + "'"
              : "") +
            (item.GetTargetItems().IsNotEmpty()
              ? "; Target item type: '" + item.GetTargetItems().FirstOrDefault()?.Type + "'"
              : "");
        details += item.GetShapes().IsNotEmpty()
          ? "; Usage count: " + item.GetShapes().Count()
          : "; Has no shapes.";

        LogType(item, message);
        LogReport(item, Id, type, null, message, details);
        result = true;
        context.Delete(entity.PrimaryKey);
      }
      else
      {
        var message = "attribute type not part of the method";
        foreach (var attribute in entity.GetAttributes(null, null))
        {
          var attributeType = attribute.Type ?? string.Empty;
          // Unlike HandleEntity, the prefix test ignores case. A dynamic type is exempt only when
          // it also starts with "ATC_": a dynamic "atc_x" is skipped, while a dynamic "x" is still
          // checked.
          if (!attributeType.StartsWith("application/", StringComparison.OrdinalIgnoreCase))
            if (!attributeType.StartsWith("ATC_", StringComparison.OrdinalIgnoreCase) ||
                !entity.GetAllDynamicAttributeTypes().ContainsKey(attributeType))
              if (!method.AttributeTypes.ContainsKey(attributeType) ||
                  !method.ItemTypes[type].AttributeTypes.ContainsKey(attributeType))
              {
                LogType(attribute, message);
                LogReport(item, Id, attributeType, attribute, message);
                context.Delete(attribute.PrimaryKey);
                result = true;
              }
              else if (attribute.Culture.LCID != CultureInfo.InvariantCulture.LCID
                       && method.GetAttributeType(attribute.Type).IsInvariantCulture)
              {
                LogType(attribute, "attribute type is not in invariant culture as it should it be");
                LogReport(item, Id, attributeType, attribute, "attribute type is not in invariant culture as it should it be");
                _ = entity.SetAttributeValue(attribute.Type, CultureInfo.InvariantCulture, attribute.Value);
                context.Delete(attribute.PrimaryKey);
                result = true;
              }
        }
      }

      return result;
    }

    private bool HandleShape(IStorage context, bool result, IMethod method, string type, IShape shape,
      ConverterOptions options)
    {
      // An unknown shape type, a missing item or a missing diagram go to the first handler, with
      // shapeInMethod telling it which case applies. Complete shapes of a known type go to the
      // second handler.
      var shapeInMethod = method.ShapeTypes.ContainsKey(type);
      if (!shapeInMethod || shape.Item == null || shape.Diagram == null)
        return HandleShapeNotInMethodOrShapeIncomplete(context, result, method, type, shape, options, shapeInMethod);

      return HandleShapItemNotInMethodOrShapeDiagramNotInMethod(context, result, method, type, shape, options);
    }

    /// <summary>
    /// Appends one property list per drop under its grouping key. The entity type falls back to
    /// ShapeTypeInfo, then ItemTypeInfo, then "[missing]".
    /// </summary>
    private void LogReport<T>(T entity, string stepId, string messageId, IAttribute attribute = null, string reason = null,
      string details = null) where T : IEntity
    {
      var entityType = entity.Type;
      if (string.IsNullOrWhiteSpace(entityType) && entity is IShape shape)
        entityType = ShapeTypeInfo(shape);
      if (string.IsNullOrWhiteSpace(entityType) && entity is IItem item)
        entityType = ItemTypeInfo(item);
      if (string.IsNullOrWhiteSpace(entityType))
        entityType = "[missing]";

      var attributeType = attribute?.Type;
      var attributeValue = attribute != null && attribute.Value != null ? attribute?.Value.ToString() : "";
      var runTimeType = entity?.GetEntityTypeDebuggingName();
      // A shape without an item gets a fixed placeholder name instead of a debugging name.
      var name = entity is IShape && (entity as IShape)?.Item == null
        ? "<no-underlaying-item>"
        : entity?.TryGetDebuggingName(true);

      // Drops with identical key fields share one list, which WriteLog numbers "1./n" through
      // "n./n".
      var key = Tuple.Create(entityType, stepId, messageId, attributeType, reason);
      if (!_reportLog.ContainsKey(key))
        _reportLog.Add(key, new List<List<ReportLogMessageProperty>>());

      var messageData = new List<ReportLogMessageProperty>();
      _reportLog[key].Add(messageData);
      // A null attribute type classifies the entry as an entity drop, and anything else as an
      // attribute drop.
      if (attributeType == null)
        messageData.Add(new ReportLogMessageProperty("Classification", "EntityDroped"));
      else
        messageData.Add(new ReportLogMessageProperty("Classification", "AttributeDroped"));

      messageData.Add(new ReportLogMessageProperty("RunTimeType", runTimeType));
      messageData.Add(new ReportLogMessageProperty("EntityType", entityType));
      messageData.Add(new ReportLogMessageProperty("OriginKey", entity.OriginKey));
      // Name, attribute value and details are only added when not blank, so the property count
      // varies per entry.
      if (!string.IsNullOrWhiteSpace(name))
        messageData.Add(new ReportLogMessageProperty("Name", name));
      if (attributeType != null)
        messageData.Add(new ReportLogMessageProperty("AttributeType", attributeType));
      if (!string.IsNullOrWhiteSpace(attributeValue))
        messageData.Add(new ReportLogMessageProperty("AttributeValue", attributeValue));
      if (!string.IsNullOrWhiteSpace(details))
        messageData.Add(new ReportLogMessageProperty("Details", details));
    }

    /// <summary>
    /// Builds a summary such as "DropNonMethodEntitiesAndAttributes (item type not part of the
    /// method): EntityType:IItem/TypeString:X". The EntityType part is the compile-time T, so
    /// HandleEntity with a diagram writes "IDiagram".
    /// </summary>
    private void LogType<T>(T typedStorable, string reason = null) where T : IEntity
    {
      try
      {
        var entityType = typedStorable.Type;
        if (string.IsNullOrWhiteSpace(entityType) && typedStorable is IShape shape)
          entityType = ShapeTypeInfo(shape);
        if (string.IsNullOrWhiteSpace(entityType) && typedStorable is IItem item)
          entityType = ItemTypeInfo(item);
        if (string.IsNullOrWhiteSpace(entityType))
          entityType = "[missing]";
        var message = nameof(DropNonMethodEntitiesAndAttributes) +
                      (!string.IsNullOrWhiteSpace(reason) ? " (" + reason + ")" : "") +
                      ": EntityType:" + typeof(T).Name + "/TypeString:" + entityType;

        if (!_countSimilarMessagesByEntityType.ContainsKey(message))
          _countSimilarMessagesByEntityType.Add(message, 0);
        _countSimilarMessagesByEntityType[message] += 1;
      }
      catch
      {
        // ignored
      }
    }

    /// <summary>
    /// Attribute overload: the summary always names IAttribute as the entity type, followed by the
    /// attribute's type or "[missing]".
    /// </summary>
    private void LogType(IAttribute attribute, string reason = null)
    {
      try
      {
        var attributeType = attribute.Type;
        if (string.IsNullOrWhiteSpace(attributeType))
          attributeType = "[missing]";
        var message = nameof(DropNonMethodEntitiesAndAttributes) +
                      (!string.IsNullOrWhiteSpace(reason) ? " (" + reason + ")" : "") +
                      ": EntityType:" + nameof(IAttribute) + "/TypeString:" + attributeType;

        if (!_countSimilarMessagesByEntityType.ContainsKey(message))
          _countSimilarMessagesByEntityType.Add(message, 0);
        _countSimilarMessagesByEntityType[message] += 1;
      }
      catch
      {
        // ignored
      }
    }

    /// <summary>
    ///   Some entities are no longer supported by the method and should be removed.
    /// </summary>
    /// <param name="storage">Storage with entities to be validated.</param>
    /// <param name="method">Method to validate against.</param>
    private bool PerformForEntity(
      IStorage storage,
      IMethod method,
      IEntity entity,
      string type,
      ConverterOptions options)
    {
      var result = false;

      // The first matching case wins, so an entity implementing IItem always goes to HandleItem.
      // An entity matching no case returns false.
      switch (entity)
      {
        case IItem _:
          result = HandleItem(storage, result, method, entity, type);
          break;
        case IShape shape:
          result = HandleShape(storage, result, method, type, shape, options);
          break;
        case IDiagram diagram:
          result = HandleEntity(storage, result, method, diagram, type);
          break;
        case ILane value:
          result = HandleEntity(storage, result, method, value, type);
          break;
        case IFile value:
          result = HandleEntity(storage, result, method, value, type);
          break;
        case IUser value:
          result = HandleEntity(storage, result, method, value, type);
          break;
        case IUserGroup value:
          result = HandleEntity(storage, result, method, value, type);
          break;
      }

      return result;
    }

    /// <summary>
    /// Writes one event-log line per summary counter, then one report-log warning per buffered
    /// entry. A null options, event log or report log skips that output.
    /// </summary>
    private void WriteLog(ConverterOptions options)
    {
      foreach (var item in _countSimilarMessagesByEntityType)
        options?.EventLog?.LogInformation(0, "Count: {0,10} Action: {1}", item.Value, item.Key);

      foreach (var like in _reportLog)
      {
        var countMax = like.Value.Count;
        var counter = 0;
        foreach (var message in like.Value)
        {
          counter++;
          // Entity entries show the reason only if it is not blank. Attribute entries always show
          // the fixed text "(attribute type not part of the method)".
          if (like.Key.Item4 == null)
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__DROP_NON_METHOD_ENTITIES_AND_ATTRIBUTES,
              string.Format(MESSAGE__METHOD_VALIDATION__ENTITY,
                like.Key.Item1,
                string.IsNullOrWhiteSpace(like.Key.Item5) ? "" : "(" + like.Key.Item5 + ")",
                counter + "./" + countMax), message.ToArray());
          else
            options?.ReportLog?.Log(ReportLogType.Warning, GROUP__DROP_NON_METHOD_ENTITIES_AND_ATTRIBUTES,
              string.Format(MESSAGE__METHOD_VALIDATION__ATTRIBUTE,
                like.Key.Item1,
                like.Key.Item4,
                "(attribute type not part of the method)",
                counter + "./" + countMax),
              message.ToArray());
        }
      }

      // Clearing both buffers keeps the next flush from repeating these counts and entries.
      _countSimilarMessagesByEntityType.Clear();
      _reportLog.Clear();
    }

    #endregion
  }
}
