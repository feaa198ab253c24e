/*
 * Loads a storage's contents from XML into an IStorage by creating transient entities first and
 * linking them afterwards. The public static Read overloads narrow a file path or stream down to
 * an XmlReader, build a private instance and time the run. The instance walks the children of the
 * root storage element and hands each one to a reader for its kind. That reader sets plain
 * properties at once, maps the element's entityKey to the new entity's primary key, and queues
 * every cross-reference as a pair of XML keys. Hierarchies are filled after each storage element;
 * once the document is read, the queued relations are resolved through the key map and all created
 * storables go to the storage in one StoreWithDependencies call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Plugin.MemoryStorage.Properties;

#nullable disable

namespace Evvitor.Plugin.MemoryStorage.XmlSerialization;

/// <summary>
/// The constructor is private, so instances come only from the static Read(XmlReader, ...)
/// overload, which creates one per call and disposes it afterwards. Its lists fill during parsing
/// and are emptied by ResolveRelations and the final store. The key map and hierarchy lists are
/// never reset, so an instance is not meant to read twice.
/// </summary>
public sealed class SerializationReader : IDisposable
{
    /// <summary>
    /// Attribute displays paired with the XML key of their font style. The display object is held
    /// directly because ReadShape reads no entityKey for attribute displays, so they never appear
    /// in the key map.
    /// </summary>
    private readonly LinkedList<AttributeDisplayFontStyleRelation> _attributeDisplayFontStyleRelations;

    /// <summary>
    /// Diagram-to-folder links from each diagram's parentKey attribute. One is queued for every
    /// diagram, even when the attribute is missing, and ResolveRelations turns it into
    /// IDiagram.Parent.
    /// </summary>
    private readonly LinkedList<Relation> _diagramToParentFolderRelations;

    /// <summary>
    /// Links from an entity to its release version entity. Every entity reader adds one, but only
    /// when releaseVersionEntityKey is not blank. This list is resolved last and sets
    /// IEntity.ReleaseVersionEntity.
    /// </summary>
    private readonly LinkedList<Relation> _entityToReleaseVersionEntityRelations;

    /// <summary>
    /// Folder-to-parent-folder links from each folder's parentKey attribute, queued for every
    /// folder.
    /// </summary>
    private readonly LinkedList<Relation> _folderToParentFolderRelations;

    /// <summary>
    /// Hierarchy memberships grouped by hierarchy name. Each entry pairs an entity's XML key with
    /// its parent's XML key in that hierarchy. Entries are added only when the storage exposes a
    /// hierarchy.
    /// </summary>
    private readonly Dictionary<string, List<HierarchyRelation>> _hierarchyRelations;

    /// <summary>
    /// Item-to-item edges, kept in source-to-target order whichever end of the edge listed them.
    /// ResolveRelations turns each into AddTargetItem on the source item.
    /// </summary>
    private readonly LinkedList<Relation> _itemToItemRelations;

    /// <summary>
    /// Links from an item to diagrams named by its linkedDiagram children, added through
    /// IItem.AddLinkedDiagram.
    /// </summary>
    private readonly LinkedList<Relation> _itemToLinkedDiagramRelations;

    /// <summary>
    /// Item-to-folder links from each item's parentKey attribute, queued for every item.
    /// </summary>
    private readonly LinkedList<Relation> _itemToParentFolderRelations;

    /// <summary>
    /// Lane-to-diagram links from each lane's diagramKey attribute, queued for every lane.
    /// </summary>
    private readonly LinkedList<Relation> _laneToDiagramRelations;

    /// <summary>
    /// Maps each XML entityKey to the primary key of the transient entity created for it. Every
    /// relation and hierarchy lookup goes through this map. AddPrimaryKeyMapping keeps its keys
    /// unique by throwing on a repeat.
    /// </summary>
    private readonly SortedDictionary<string, IPrimaryKey> _primaryKeyMap;

    /// <summary>
    /// Shape-to-diagram links from each shape's diagramKey attribute, queued for every shape.
    /// </summary>
    private readonly LinkedList<Relation> _shapeToDiagramRelations;

    /// <summary>
    /// Shape-to-item links from each shape's itemKey attribute. ResolveRelations turns each into
    /// IShape.Item.
    /// </summary>
    private readonly LinkedList<Relation> _shapeToItemRelations;

    /// <summary>
    /// Shape-to-shape edges in source-to-target order, built from source and target children of
    /// shapes.
    /// </summary>
    private readonly LinkedList<Relation> _shapeToShapeRelations;

    /// <summary>
    /// Target of the load. It creates every transient entity, supplies the hierarchy when it
    /// supports one, and receives the final store.
    /// </summary>
    private readonly IStorage _storage;

    /// <summary>
    /// Every storable created or reused while parsing, in read order. This includes attributes that
    /// already existed on an entity. The list goes to StoreWithDependencies once, after relations
    /// are resolved, and is then cleared.
    /// </summary>
    private readonly LinkedList<IStorable> _transientStorables;

    /// <summary>
    /// User-to-group memberships from userGroup children of user elements, added through
    /// IUser.AddUserGroup.
    /// </summary>
    private readonly LinkedList<Relation> _userToUserGroupRelations;

    private SerializationReader(IStorage storage)
    {
        // Besides keeping the storage, the constructor only allocates empty collections; all
        // filling happens in the instance Read.
        _storage = storage;
        _primaryKeyMap = new SortedDictionary<string, IPrimaryKey>();
        _attributeDisplayFontStyleRelations = [];
        _shapeToShapeRelations = [];
        _shapeToItemRelations = [];
        _shapeToDiagramRelations = [];
        _itemToLinkedDiagramRelations = [];
        _itemToItemRelations = [];
        _itemToParentFolderRelations = [];
        _laneToDiagramRelations = [];
        _diagramToParentFolderRelations = [];
        _entityToReleaseVersionEntityRelations = [];
        _folderToParentFolderRelations = [];
        _userToUserGroupRelations = [];
        _transientStorables = [];
        _hierarchyRelations = [];
    }

    /// <summary>
    /// Opens the file read-only and delegates. The using disposes the FileStream when reading ends,
    /// including when it fails.
    /// </summary>
    public static void Read(string filePath, bool compressedReading, IStorage storage, IDictionary<string, Tuple<string, DateTime>> consolidatedOriginKeys)
    {
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
        Read(stream, compressedReading, storage, consolidatedOriginKeys);
    }

    public static void Read(Stream stream, bool compressedReading, IStorage storage, IDictionary<string, Tuple<string, DateTime>> consolidatedOriginKeys, bool closeStream = true)
    {
        // CloseInput follows closeStream, so with the default of true the stream is closed
        // together with the reader; pass false to keep a caller-owned stream open. Comments are
        // dropped by the reader so the element loops never see them.
        var settings = new XmlReaderSettings
        {
            CloseInput = closeStream,
            IgnoreComments = true
        };

        using var xmlReader = XmlReader.Create(stream, settings);
        Read(xmlReader, storage, consolidatedOriginKeys);
    }

    /// <summary>
    /// Times the whole load in UTC and writes start and end times (format "u") plus the duration to
    /// the storage's event log. If the instance Read throws, the end entry is not written and the
    /// exception reaches the caller. The reader passed here is disposed by the instance Read,
    /// whoever created it.
    /// </summary>
    public static void Read(XmlReader reader, IStorage storage, IDictionary<string, Tuple<string, DateTime>> consolidatedOriginKeys)
    {
        using var xmlSerializer = new SerializationReader(storage);

        var begin = DateTime.UtcNow;
        storage.GetEventLog().LogEvent(xmlSerializer.GetType(),
            TraceEventType.Information, default, "Begin of storage de-serialization: {0}", begin.ToString("u"));
        xmlSerializer.Read(reader, consolidatedOriginKeys);
        var end = DateTime.UtcNow;
        storage.GetEventLog().LogEvent(xmlSerializer.GetType(),
            TraceEventType.Information, default, "End of storage de-serialization: {0}, Duration: {1}", end.ToString("u"), (end - begin).ToString());
    }

    /// <summary>
    /// Holds no resources; it exists so the static Read can scope the instance with using.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// Registers an XML entityKey for a newly created entity. A key that is already present throws
    /// InvalidOperationException naming the key. Thrown while parsing, that exception passes
    /// through the element catch in Read, is logged and rethrown, so the load stops before anything
    /// is stored.
    /// </summary>
    private void AddPrimaryKeyMapping(string xmlPrimaryKey, IPrimaryKey storablePrimaryKey)
    {
        if (!_primaryKeyMap.ContainsKey(xmlPrimaryKey))
        {
            _primaryKeyMap.Add(xmlPrimaryKey, storablePrimaryKey);
            return;
        }

        throw new InvalidOperationException(string.Format(Resources.Exception_XmlPrimaryKeyAlreadyUsed, xmlPrimaryKey));
    }

    /// <summary>
    /// Applies the memberships gathered by ReadHierarchy. It does nothing without
    /// IStorageHierarchySupport or a hierarchy; in that case ReadHierarchy recorded nothing either.
    /// An entry applies only when its child key is mapped. An unmapped parent key is tolerated and
    /// passes null as the parent to UpdateHierarchy. Both ends are loaded through their primary
    /// keys and cast to IEntity.
    /// </summary>
    private void FillHierarchy()
    {
        var hierarchyStorage = _storage as IStorageHierarchySupport;
        var hierarchy = hierarchyStorage?.GetHierarchy();
        if (hierarchy is null)
        {
            return;
        }

        // Storage hierarchies could be very big, very slow with LINQ -> .IsEmpty() from LinqUtility 
        if (_hierarchyRelations.IsEmpty())
        {
            return;
        }

        foreach (var hierarchyRelationPair in _hierarchyRelations)
        {
            foreach (var hierarchyRelation in hierarchyRelationPair.Value)
            {
                if (_primaryKeyMap.TryGetValue(hierarchyRelation.EntityKey, out var storableChildPrimaryKey))
                {
                    // Should only return null if we try to store a storage with new root folder into same storage.
                    // We might need to use entityOriginPrimaryKeyMap and load entity from storage
                    _primaryKeyMap.TryGetValue(hierarchyRelation.ParentEntityKey, out var storablePrimaryKey);

                    // Example: under hierarchy name Org, an entry with child key e2 and parent key
                    // e1, both mapped, calls UpdateHierarchy with the loaded e1 entity, the loaded
                    // e2 entity and "Org".
                    _storage.UpdateHierarchy(storablePrimaryKey?.Load() as IEntity, storableChildPrimaryKey.Load() as IEntity, hierarchyRelationPair.Key);
                }
            }
        }
    }

    /// <summary>
    /// Skips an element with all its content. Reading the subtree's root and then disposing the
    /// subtree reader leaves the outer reader on the element's end tag, or on the element itself
    /// when it is empty, so the caller's next Read moves past it. Every nested reader in this class
    /// depends on this ReadSubtree behaviour to consume exactly one element.
    /// </summary>
    private void IgnoreElement(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read(); // skip root element
    }

    /// <summary>
    /// Drives the whole load. The first element met is the document root; if it is not named
    /// storage, IgnoreElement skips the entire document and only the resolve and store steps run,
    /// on empty lists. Inside storage, each direct child is dispatched by name. The kind readers
    /// consume their element through ReadSubtree, so nested elements never reach this switch.
    /// </summary>
    private void Read(XmlReader reader, IDictionary<string, Tuple<string, DateTime>> consolidatedOriginKeys)
    {
        // Disposes the reader that was handed in when the loop ends, which also closes the
        // underlying stream when its settings say so.
        using (reader)
        {
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                if (reader.Name != "storage")
                {
                    // A top-level element with any other name is skipped whole, so nothing inside
                    // it is read, not even a storage element nested deeper.
                    IgnoreElement(reader);
                    continue;
                }

                using (var subTreeReader = reader.ReadSubtree())
                {
                    // Moves onto the storage element itself, so the loop below starts at its
                    // children.
                    subTreeReader.Read();
                    while (subTreeReader.Read())
                    {
                        if (subTreeReader.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }

                        // Any failure in one element aborts the whole load; the catch below logs
                        // and rethrows rather than skipping the element.
                        try
                        {
                            switch (subTreeReader.Name)
                            {
                                case "shape":
                                    {
                                        ReadShape(subTreeReader);
                                        break;
                                    }
                                case "item":
                                    {
                                        ReadItem(subTreeReader);
                                        break;
                                    }
                                case "lane":
                                    {
                                        ReadLane(subTreeReader);
                                        break;
                                    }
                                case "diagram":
                                    {
                                        ReadDiagram(subTreeReader);
                                        break;
                                    }
                                case "folder":
                                    {
                                        ReadFolder(subTreeReader);
                                        break;
                                    }
                                case "fontStyle":
                                    {
                                        ReadFontStyle(subTreeReader);
                                        break;
                                    }
                                case "user":
                                    {
                                        ReadUser(subTreeReader);
                                        break;
                                    }
                                case "userGroup":
                                    {
                                        ReadUserGroup(subTreeReader);
                                        break;
                                    }
                                case "file":
                                    {
                                        ReadFile(subTreeReader);
                                        break;
                                    }
                                case "consolidatedOriginKey":
                                    {
                                        // These keys are collected into the caller's dictionary,
                                        // not into the storage. A later element with the same
                                        // source replaces the earlier entry.
                                        var source = subTreeReader.GetAttribute("source");
                                        var target = subTreeReader.GetAttribute("target");
                                        // An unparsable or missing date leaves DateTime.MinValue,
                                        // because TryParse sets its output to default on failure.
                                        DateTime.TryParse(subTreeReader.GetAttribute("date"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var consolidateOriginDate);

                                        // A null dictionary means the caller takes no consolidated
                                        // keys; the element is still skipped properly below.
                                        if (consolidatedOriginKeys != null)
                                        {
                                            consolidatedOriginKeys[source] = new(target, consolidateOriginDate);
                                        }

                                        // Skipping the content keeps nested elements from being
                                        // dispatched as if they were storage children.
                                        IgnoreElement(subTreeReader);

                                        break;
                                    }
                                default:
                                    {
                                        // Unknown element kinds are skipped with their content, so
                                        // new kinds in a file do not break the load.
                                        IgnoreElement(subTreeReader);
                                        break;
                                    }
                            }
                        }
                        catch (Exception e)
                        {
                            // The warning names the element the reader is on when the exception
                            // arrives here. The stack trace and attribute list go out at verbose
                            // level only.
                            ExternalServices.SystemEventLog.LogEvent(GetType(), TraceEventType.Warning, default, "Error reading element '{0}' from stream: {1}", subTreeReader.Name, e.Message);
                            ExternalServices.SystemEventLog.LogEvent(GetType(), TraceEventType.Verbose, default, "{0}", e.StackTrace);

                            StringBuilder builder = new();
                            // Writes every attribute of the current node, one per line. An
                            // attribute named password is written as *** instead of its value.
                            for (var index = 0; index < subTreeReader.AttributeCount; index++)
                            {
                                subTreeReader.MoveToAttribute(index);
                                builder.AppendLine();
                                builder.AppendFormat("{0} = {1}", subTreeReader.Name, subTreeReader.Name == "password" ? "***" : subTreeReader.Value);
                            }

                            ExternalServices.SystemEventLog.LogEvent(GetType(), TraceEventType.Verbose, default, "Attributes of problem-causing element: {0}", builder.ToString());
                            // Rethrowing means ResolveRelations and StoreWithDependencies are
                            // never reached, so a failed load stores nothing through this reader.
                            throw;
                        }
                    }
                }

                // Runs after each storage element, once every entity key in it is mapped, because
                // a hierarchy entry may name a parent that appears later in the element.
                FillHierarchy();
            }
        }

        try
        {
            // Relations are resolved only after the whole document is read, so a reference to an
            // element that comes later in the file still finds its key.
            ResolveRelations();
        }
        catch (Exception e)
        {
            ExternalServices.SystemEventLog.LogEvent(GetType(), TraceEventType.Warning, default, "Error resolving relations: {0}", e.Message);
            throw;
        }

        try
        {
            // One store call for every created storable, now that their links are set. Clearing
            // afterwards drops this instance's references to them.
            _storage.StoreWithDependencies(_transientStorables);
            _transientStorables.Clear();
        }
        catch (Exception e)
        {
            ExternalServices.SystemEventLog.LogEvent(GetType(), TraceEventType.Warning, default, "Error storing with dependencies: {0}", e.Message);
            throw;
        }
    }

    /// <summary>
    /// Reads the pen and brush children of a sourceArrow or targetArrow element. Either one stays
    /// Empty when its child is absent, and a repeated child replaces the earlier one.
    /// </summary>
    private void ReadArrowheadDetails(XmlReader reader, out PenInfo pen, out BrushInfo brush)
    {
        pen = PenInfo.Empty;
        brush = BrushInfo.Empty;

        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        while (subTreeReader.Read())
        {
            if (subTreeReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            switch (subTreeReader.Name)
            {
                case "pen":
                    {
                        pen = ReadPen(subTreeReader);
                        break;
                    }
                case "brush":
                    {
                        brush = ReadBrush(subTreeReader);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Adds or updates one attribute on the entity. The culture number selects the CultureInfo, and
    /// a value of 4096 drops the element before anything is created. An attribute already on the
    /// entity for that type and culture is reused; otherwise a transient one is created. Either way
    /// it is queued for the final store. The value is deserialized with the type named in dataType.
    /// Any failure there is swallowed and the attribute's value is left unchanged.
    /// </summary>
    private void ReadAttribute(XmlReader reader, IEntity entity)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var attributeType = subTreeReader.GetAttribute("type");
        var cultureValue = subTreeReader.GetAttribute("culture").ToInt32();
        if (cultureValue == 4096)
        {
            return;
        }

        var cultureInfo = CultureInfo.GetCultureInfo(cultureValue);
        // Reusing an existing attribute keeps one attribute per type and culture when the same
        // attribute occurs twice for an entity.
        var attribute = entity.GetAttribute(attributeType, cultureInfo) ?? _storage.CreateTransientAttribute(entity, attributeType, cultureInfo);
        _transientStorables.Add(attribute);
        var attributeValue = subTreeReader.GetAttribute("value");
        try
        {
            var attributeDataType = Type.GetType(subTreeReader.GetAttribute("dataType"));
            attribute.Value = ExternalServices.Serializer.Deserialize(attributeValue, attributeDataType);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Builds a BrushInfo from the color, hatch and type attributes. If any of the three is blank,
    /// or if parsing throws, the result is Empty. For the LinearGradient type, the first
    /// linearGradient child returns a gradient-only BrushInfo at once, and the rest of the element
    /// is skipped when the subtree reader is disposed. For other types the last linearGradient read
    /// is kept and passed along with the solid color and hatch.
    /// </summary>
    private BrushInfo ReadBrush(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var solidColorString = subTreeReader.GetAttribute("color");
        var hatchStyleString = subTreeReader.GetAttribute("hatch");
        var brushTypeString = subTreeReader.GetAttribute("type");

        // New (empty) storages don't have a default brush type, yet ('sa/a1').
        // Just add a proper brush if none is present.
        if (string.IsNullOrWhiteSpace(solidColorString) ||
            string.IsNullOrWhiteSpace(hatchStyleString) ||
            string.IsNullOrWhiteSpace(brushTypeString))
        {
            return BrushInfo.Empty;
        }

        try
        {
            var solidColor = solidColorString.DecodeColor();
            var hatchStyle = hatchStyleString.ToHatchStyle();
            var brushType = brushTypeString.ToBrushType();
            object gradient = null;

            // This loop continues the same subtree reader, so it walks the brush element's content
            // after the root's attributes have been read.
            while (subTreeReader.Read())
            {
                if (subTreeReader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                if (subTreeReader.Name == "linearGradient")
                {
                    BrushInfo.LinearGradient linearGradient = new();
                    var angleString = subTreeReader.GetAttribute("angle");
                    // Angle is optional; without it the gradient keeps the Angle it was
                    // constructed with.
                    if (!string.IsNullOrEmpty(angleString))
                    {
                        linearGradient.Angle = angleString.ToSingle();
                    }

                    linearGradient.EndingColor = subTreeReader.GetAttribute("endingColor").DecodeColor();
                    linearGradient.Mode = subTreeReader.GetAttribute("mode").ToLinearGradientMode();
                    linearGradient.StartingColor = subTreeReader.GetAttribute("startingColor").DecodeColor();

                    // Example: type LinearGradient with a linearGradient child returns only that
                    // gradient, and the decoded solid color and hatch style are not used.
                    if (brushType == BrushType.LinearGradient)
                    {
                        return new(linearGradient);
                    }

                    gradient = linearGradient;
                    continue;
                }

                // Other children are skipped whole, so nothing inside them is read.
                IgnoreElement(subTreeReader);
            }

            return new(brushType, hatchStyle, solidColor, gradient);
        }
        catch
        {
            return BrushInfo.Empty;
        }
    }

    /// <summary>
    /// Returns false and sets culture to null when the culture number is 4096. Otherwise the
    /// culture is set first, then the font attributes fill a LogFont that is turned into a Font.
    /// Only the FontInfo built from it is kept, because the Font is disposed at the end of the try.
    /// Any parse or creation failure returns false with font still Empty, and the caller then
    /// leaves the font style unchanged for that culture.
    /// </summary>
    private bool ReadCultureSpecificFont(XmlReader reader, out CultureInfo culture, out FontInfo font)
    {
        font = FontInfo.Empty;

        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var cultureValue = subTreeReader.GetAttribute("culture").ToInt32();
        if (cultureValue == 4096)
        {
            culture = null;
            return false;
        }

        culture = CultureInfo.GetCultureInfo(cultureValue);
        try
        {
            var color = subTreeReader.GetAttribute("color").DecodeColor();
            var logFont = new LogFont
            {
                CharSet = subTreeReader.GetAttribute("charSet").ToByte(),
                ClipPrecision = subTreeReader.GetAttribute("clipPrecision").ToByte(),
                Escapement = subTreeReader.GetAttribute("escapement").ToInt32(),
                FaceName = subTreeReader.GetAttribute("faceName"),
                Height = subTreeReader.GetAttribute("height").ToInt32(),
                Italic = subTreeReader.GetAttribute("italic").ToByte(),
                Orientation = subTreeReader.GetAttribute("orientation").ToInt32(),
                OutPrecision = subTreeReader.GetAttribute("outPrecision").ToByte(),
                PitchAndFamily = subTreeReader.GetAttribute("pitchAndFamily").ToByte(),
                Quality = subTreeReader.GetAttribute("quality").ToByte(),
                StrikeOut = subTreeReader.GetAttribute("strikeOut").ToByte(),
                Underline = subTreeReader.GetAttribute("underline").ToByte(),
                Weight = subTreeReader.GetAttribute("weight").ToInt32(),
                Width = subTreeReader.GetAttribute("width").ToInt32()
            };
            using var fontObject = Font.FromLogFont(logFont);
            font = FontInfo.FromFont(fontObject);
            // The color is not part of LogFont, so it is set on the FontInfo after conversion.
            font.Color = color;
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Creates a transient diagram and queues it for storing. Missing backColor, curvatureSize and
    /// displayFlags attributes are passed to their decoders as an empty string rather than null. A
    /// parent-folder relation is queued for every diagram; a release-version relation only when its
    /// key is not blank.
    /// </summary>
    private void ReadDiagram(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var diagram = _storage.CreateTransientDiagram();
        _transientStorables.Add(diagram);
        diagram.OriginApp = subTreeReader.GetAttribute("originApp");
        diagram.OriginKey = subTreeReader.GetAttribute("originKey");
        diagram.Type = subTreeReader.GetAttribute("type");
        var backColor = (subTreeReader.GetAttribute("backColor") ?? string.Empty).DecodeColor();
        diagram.BackColor = backColor;
        var curvatureSize = (subTreeReader.GetAttribute("curvatureSize") ?? string.Empty).DecodeSizeF();
        diagram.CurvatureSize = curvatureSize;
        diagram.DisplayFlags = (subTreeReader.GetAttribute("displayFlags") ?? string.Empty).ToDiagramDisplayFlags();

        // Without an entityKey a diagram gets no mapping, so none of its queued relations can
        // resolve and nothing can point to it.
        var entityKey = subTreeReader.GetAttribute("entityKey");
        if (!string.IsNullOrEmpty(entityKey))
        {
            AddPrimaryKeyMapping(entityKey, diagram.PrimaryKey);
        }

        var diagramToParentFolderRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("parentKey") };
        _diagramToParentFolderRelations.Add(diagramToParentFolderRelation);

        var entityToReleaseVersionEntityRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("releaseVersionEntityKey") };

        if (!string.IsNullOrWhiteSpace(entityToReleaseVersionEntityRelation.TargetKey))
        {
            _entityToReleaseVersionEntityRelations.Add(entityToReleaseVersionEntityRelation);
        }

        while (subTreeReader.Read())
        {
            if (subTreeReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            //Extract attribute from this item. These might be custom attributes so we don't have a direct
            //reference to the official (exported) attribute (except the primary key in the ColumnIndex).
            //Instead, we do the only thing we can, really, and create a copy of the original attribute so the 
            //new copy can be non-destructively updated by a data extension.
            switch (subTreeReader.Name)
            {
                case "attribute":
                    {
                        ReadAttribute(subTreeReader, diagram);
                        break;
                    }
                case "hierarchies":
                    {
                        // Hands the hierarchies element to ReadHierarchy with this diagram's key
                        // as the child in each hierarchy listed.
                        ReadHierarchy(subTreeReader, entityKey);
                        break;
                    }
                default:
                    {
                        IgnoreElement(subTreeReader);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Creates a transient file named by the name attribute. Besides attributes, files take part
    /// only in release-version relations; no parent or other links are read for them.
    /// </summary>
    private void ReadFile(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var file = _storage.CreateTransientFile(subTreeReader.GetAttribute("name"), null);
        _transientStorables.Add(file);
        file.MimeType = subTreeReader.GetAttribute("mimeType");
        file.Extension = subTreeReader.GetAttribute("extension");
        file.OriginApp = subTreeReader.GetAttribute("originApp");
        file.OriginKey = subTreeReader.GetAttribute("originKey");
        file.Type = subTreeReader.GetAttribute("type");

        var entityKey = subTreeReader.GetAttribute("entityKey");
        if (!string.IsNullOrEmpty(entityKey))
        {
            AddPrimaryKeyMapping(entityKey, file.PrimaryKey);
        }

        var entityToReleaseVersionEntityRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("releaseVersionEntityKey") };

        if (!string.IsNullOrWhiteSpace(entityToReleaseVersionEntityRelation.TargetKey))
        {
            _entityToReleaseVersionEntityRelations.Add(entityToReleaseVersionEntityRelation);
        }

        while (subTreeReader.Read())
        {
            if (subTreeReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            if (subTreeReader.Name == "attribute")
            {
                ReadAttribute(subTreeReader, file);
            }
            else
            {
                IgnoreElement(subTreeReader);
            }
        }
    }

    /// <summary>
    /// Creates a transient folder. Its parent relation is queued here and resolved with the other
    /// folder links in ResolveRelations.
    /// </summary>
    private void ReadFolder(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var folder = _storage.CreateTransientFolder();
        _transientStorables.Add(folder);
        folder.OriginApp = subTreeReader.GetAttribute("originApp");
        folder.OriginKey = subTreeReader.GetAttribute("originKey");

        var entityKey = subTreeReader.GetAttribute("entityKey");
        if (!string.IsNullOrEmpty(entityKey))
        {
            AddPrimaryKeyMapping(entityKey, folder.PrimaryKey);
        }

        // Queued even without parentKey; ResolveRelations drops it when either key is unmapped or
        // the parent does not load as a folder.
        var childToParentRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("parentKey") };
        _folderToParentFolderRelations.Add(childToParentRelation);

        var entityToReleaseVersionEntityRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("releaseVersionEntityKey") };

        if (!string.IsNullOrWhiteSpace(entityToReleaseVersionEntityRelation.TargetKey))
        {
            _entityToReleaseVersionEntityRelations.Add(entityToReleaseVersionEntityRelation);
        }

        while (subTreeReader.Read())
        {
            if (subTreeReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            if (subTreeReader.Name == "attribute")
            {
                ReadAttribute(subTreeReader, folder);
            }
            else
            {
                IgnoreElement(subTreeReader);
            }
        }
    }

    /// <summary>
    /// Creates a transient font style. Attribute displays link to it later through its entityKey,
    /// which ResolveRelations looks up in the key map.
    /// </summary>
    private void ReadFontStyle(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var fontStyle = _storage.CreateTransientFontStyle();
        _transientStorables.Add(fontStyle);
        fontStyle.OriginApp = subTreeReader.GetAttribute("originApp");
        fontStyle.OriginKey = subTreeReader.GetAttribute("originKey");

        var entityKey = subTreeReader.GetAttribute("entityKey");
        if (!string.IsNullOrEmpty(entityKey))
        {
            AddPrimaryKeyMapping(entityKey, fontStyle.PrimaryKey);
        }

        var entityToReleaseVersionEntityRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("releaseVersionEntityKey") };

        if (!string.IsNullOrWhiteSpace(entityToReleaseVersionEntityRelation.TargetKey))
        {
            _entityToReleaseVersionEntityRelations.Add(entityToReleaseVersionEntityRelation);
        }

        while (subTreeReader.Read())
        {
            if (subTreeReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            switch (subTreeReader.Name)
            {
                case "attribute":
                    {
                        ReadAttribute(subTreeReader, fontStyle);
                        break;
                    }
                case "cultureSpecificFont":
                    {
                        // One child per culture. Each successful read sets that culture's font,
                        // and a failed read leaves the style unchanged for that culture.
                        if (ReadCultureSpecificFont(subTreeReader, out var culture, out var font))
                        {
                            fontStyle.SetCultureFont(culture, font);
                        }

                        break;
                    }
                default:
                    {
                        IgnoreElement(subTreeReader);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Gathers hierarchy memberships for one entity. Without hierarchy support it returns at once;
    /// the caller's loop then reads on into the hierarchies content, and its default case skips
    /// each hierarchy child. Otherwise every hierarchy element inside, at any depth, with a
    /// non-blank hierarchyName adds one entry under that name. Example: an item with key i1 that
    /// lists hierarchy Org with parent i0 adds (Org, i1, i0) to the Org list, which is created on
    /// first use.
    /// </summary>
    private void ReadHierarchy(XmlReader subTreeReader, string entityKey)
    {
        var hierarchyStorage = _storage as IStorageHierarchySupport;
        var hierarchy = hierarchyStorage?.GetHierarchy();
        if (hierarchy is null)
        {
            return;
        }

        using var hierarchiesReader = subTreeReader.ReadSubtree();
        // The first Read lands on the hierarchies element itself, which the name check below
        // passes over.
        while (hierarchiesReader.Read())
        {
            if (hierarchiesReader.NodeType != XmlNodeType.Element || hierarchiesReader.Name != "hierarchy")
            {
                continue;
            }

            var hierarchyName = hierarchiesReader.GetAttribute("hierarchyName");
            if (string.IsNullOrWhiteSpace(hierarchyName))
            {
                continue;
            }

            var parentEntityKey = hierarchiesReader.GetAttribute("hierarchyParentKey");
            if (!_hierarchyRelations.ContainsKey(hierarchyName))
            {
                _hierarchyRelations[hierarchyName] = [];
            }

            _hierarchyRelations[hierarchyName].Add(new(hierarchyName, entityKey, parentEntityKey));
        }
    }

    /// <summary>
    /// Creates a transient item whose kind, taken from the kind attribute, is fixed at creation.
    /// Besides attributes, its children can add item edges, linked diagrams and hierarchy
    /// memberships.
    /// </summary>
    private void ReadItem(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var item = _storage.CreateTransientItem(subTreeReader.GetAttribute("kind").ToItemKind());
        _transientStorables.Add(item);
        item.OriginApp = subTreeReader.GetAttribute("originApp");
        item.OriginKey = subTreeReader.GetAttribute("originKey");
        item.Type = subTreeReader.GetAttribute("type");

        var entityKey = subTreeReader.GetAttribute("entityKey");
        if (!string.IsNullOrEmpty(entityKey))
        {
            AddPrimaryKeyMapping(entityKey, item.PrimaryKey);
        }

        var itemToParentFolderRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("parentKey") };
        _itemToParentFolderRelations.Add(itemToParentFolderRelation);

        var entityToReleaseVersionEntityRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("releaseVersionEntityKey") };

        if (!string.IsNullOrWhiteSpace(entityToReleaseVersionEntityRelation.TargetKey))
        {
            _entityToReleaseVersionEntityRelations.Add(entityToReleaseVersionEntityRelation);
        }

        while (subTreeReader.Read())
        {
            if (subTreeReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            switch (subTreeReader.Name)
            {
                case "attribute":
                    {
                        ReadAttribute(subTreeReader, item);
                        break;
                    }
                case "source":
                    {
                        // A source child names the other end as source and this item as target; a
                        // target child does the reverse. Both are queued in source-to-target
                        // order, so an edge listed on both of its items is queued twice.
                        var item2ItemRelation = new Relation { SourceKey = ReadSourceKey(subTreeReader), TargetKey = entityKey };
                        _itemToItemRelations.Add(item2ItemRelation);
                        break;
                    }
                case "target":
                    {
                        var item2ItemRelation = new Relation { SourceKey = entityKey, TargetKey = ReadTargetKey(subTreeReader) };
                        _itemToItemRelations.Add(item2ItemRelation);
                        break;
                    }
                case "linkedDiagram":
                    {
                        // The key is read while the reader is still on the start tag;
                        // IgnoreElement then skips whatever the element contains.
                        var item2LinkedDiagramRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("key") };
                        _itemToLinkedDiagramRelations.Add(item2LinkedDiagramRelation);
                        IgnoreElement(subTreeReader);
                        break;
                    }
                case "hierarchies":
                    {
                        ReadHierarchy(subTreeReader, entityKey);
                        break;
                    }
                default:
                    {
                        IgnoreElement(subTreeReader);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Creates a transient lane with orientation, position and size, linked later to its diagram
    /// through diagramKey. Pen and brush children replace the lane's defaults only when present.
    /// </summary>
    private void ReadLane(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var lane = _storage.CreateTransientLane();
        _transientStorables.Add(lane);
        lane.OriginApp = subTreeReader.GetAttribute("originApp");
        lane.OriginKey = subTreeReader.GetAttribute("originKey");
        lane.Orientation = subTreeReader.GetAttribute("orientation").ToLaneOrientation();
        lane.Type = subTreeReader.GetAttribute("type");
        lane.Position = subTreeReader.GetAttribute("position").DecodePointF();
        lane.Size = subTreeReader.GetAttribute("size").DecodeSizeF();

        var entityKey = subTreeReader.GetAttribute("entityKey");
        if (!string.IsNullOrEmpty(entityKey))
        {
            AddPrimaryKeyMapping(entityKey, lane.PrimaryKey);
        }

        var laneToDiagramRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("diagramKey") };
        _laneToDiagramRelations.Add(laneToDiagramRelation);

        var entityToReleaseVersionEntityRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("releaseVersionEntityKey") };

        if (!string.IsNullOrWhiteSpace(entityToReleaseVersionEntityRelation.TargetKey))
        {
            _entityToReleaseVersionEntityRelations.Add(entityToReleaseVersionEntityRelation);
        }

        while (subTreeReader.Read())
        {
            if (subTreeReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            switch (subTreeReader.Name)
            {
                case "attribute":
                    {
                        ReadAttribute(subTreeReader, lane);
                        break;
                    }
                case "pen":
                    {
                        lane.Pen = ReadPen(subTreeReader);
                        break;
                    }
                case "brush":
                    {
                        lane.Brush = ReadBrush(subTreeReader);
                        break;
                    }
                default:
                    {
                        IgnoreElement(subTreeReader);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Builds a PenInfo from the style, width and color attributes. If any is blank, or if parsing
    /// throws, the pen is Empty. The pen element's child content is never read; disposing the
    /// subtree reader skips it.
    /// </summary>
    private PenInfo ReadPen(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var dashStyleString = subTreeReader.GetAttribute("style");
        var widthString = subTreeReader.GetAttribute("width");
        var colorString = subTreeReader.GetAttribute("color");

        // New (empty) storages don't have a default pen, yet.
        // Just add a proper pen if none is present.
        if (string.IsNullOrWhiteSpace(dashStyleString) ||
            string.IsNullOrWhiteSpace(widthString) ||
            string.IsNullOrWhiteSpace(colorString))
        {
            return PenInfo.Empty;
        }

        try
        {
            if (subTreeReader.GetAttribute("style") is null ||
                subTreeReader.GetAttribute("width") is null ||
                subTreeReader.GetAttribute("color") is null)
            {
                return PenInfo.Empty;
            }

            var style = subTreeReader.GetAttribute("style").ToDashStyle();
            var width = subTreeReader.GetAttribute("width").ToSingle();
            var color = subTreeReader.GetAttribute("color").DecodeColor();

            return new(style, width, color);
        }
        catch
        {
            return PenInfo.Empty;
        }
    }

    /// <summary>
    /// Creates a transient shape and reads its geometry and flags from attributes. Children supply
    /// pen, brush, arrowheads, attribute displays and shape-to-shape edges. Diagram and item links
    /// are queued for every shape.
    /// </summary>
    private void ReadShape(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var shape = _storage.CreateTransientShape();
        _transientStorables.Add(shape);
        shape.OriginApp = subTreeReader.GetAttribute("originApp");
        shape.OriginKey = subTreeReader.GetAttribute("originKey");
        shape.Type = subTreeReader.GetAttribute("type");
        // Only the exact text True, which is bool.TrueString, sets these flags; a missing
        // attribute or any other spelling gives false.
        shape.HasShadow = subTreeReader.GetAttribute("hasShadow") == bool.TrueString;
        shape.IsActive = subTreeReader.GetAttribute("isActive") == bool.TrueString;
        shape.IsVisible = subTreeReader.GetAttribute("isVisible") == bool.TrueString;
        shape.ZIndex = subTreeReader.GetAttribute("zIndex").ToInt32();
        shape.Position = subTreeReader.GetAttribute("position").DecodePointF();
        shape.Size = subTreeReader.GetAttribute("size").DecodeSizeF();
        shape.Points = subTreeReader.GetAttribute("points").DecodePointFArray();

        var entityKey = subTreeReader.GetAttribute("entityKey");
        if (!string.IsNullOrEmpty(entityKey))
        {
            AddPrimaryKeyMapping(entityKey, shape.PrimaryKey);
        }

        var shapeToDiagramRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("diagramKey") };
        _shapeToDiagramRelations.Add(shapeToDiagramRelation);

        var shapeToItemRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("itemKey") };
        _shapeToItemRelations.Add(shapeToItemRelation);

        var entityToReleaseVersionEntityRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("releaseVersionEntityKey") };

        if (!string.IsNullOrWhiteSpace(entityToReleaseVersionEntityRelation.TargetKey))
        {
            _entityToReleaseVersionEntityRelations.Add(entityToReleaseVersionEntityRelation);
        }

        while (subTreeReader.Read())
        {
            if (subTreeReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            switch (subTreeReader.Name)
            {
                case "attribute":
                    {
                        ReadAttribute(subTreeReader, shape);
                        break;
                    }
                case "pen":
                    {
                        shape.Pen = ReadPen(subTreeReader);
                        break;
                    }
                case "brush":
                    {
                        shape.Brush = ReadBrush(subTreeReader);
                        break;
                    }
                case "sourceArrow":
                    {
                        // The type must be read while the reader is still on the arrow's start
                        // tag. After ReadArrowheadDetails disposes its subtree reader, the outer
                        // reader has moved off it.
                        ArrowheadInfo arrowheadInfo = new(subTreeReader.GetAttribute("type").ToArrowheadType());
                        ReadArrowheadDetails(subTreeReader, out var pen, out var brush);
                        arrowheadInfo.Pen = pen;
                        arrowheadInfo.Brush = brush;
                        shape.SourceArrow = arrowheadInfo;
                        break;
                    }
                case "targetArrow":
                    {
                        ArrowheadInfo arrowheadInfo = new(subTreeReader.GetAttribute("type").ToArrowheadType());
                        ReadArrowheadDetails(subTreeReader, out var pen, out var brush);
                        arrowheadInfo.Pen = pen;
                        arrowheadInfo.Brush = brush;
                        shape.TargetArrow = arrowheadInfo;
                        break;
                    }
                case "attributeDisplay":
                    {
                        // Each attributeDisplay element makes a transient display owned by this
                        // shape and queued for storing. Its font style is linked later through the
                        // key map. Rotation and size are read only when the created display
                        // implements IAttributeDisplay2.
                        var attributeDisplay = _storage.CreateTransientAttributeDisplay(shape, subTreeReader.GetAttribute("type"));
                        _transientStorables.Add(attributeDisplay);
                        attributeDisplay.Alignment = subTreeReader.GetAttribute("alignment").ToAttributeDisplayAlignment();
                        attributeDisplay.DisplayFlags = subTreeReader.GetAttribute("displayFlags").ToAttributeDisplayFlags();
                        attributeDisplay.Offset = subTreeReader.GetAttribute("offset").DecodePointF();
                        attributeDisplay.OrderNum = subTreeReader.GetAttribute("orderNum").ToInt32();
                        attributeDisplay.Port = subTreeReader.GetAttribute("port").ToAttributeDisplayPort();

                        var attributeDisplayFontStyleRelation = new AttributeDisplayFontStyleRelation { AttributeDisplay = attributeDisplay, FontStyleKey = subTreeReader.GetAttribute("fontStyleKey") };
                        _attributeDisplayFontStyleRelations.Add(attributeDisplayFontStyleRelation);

                        if (attributeDisplay is IAttributeDisplay2 attributeDisplay20)
                        {
                            attributeDisplay20.Rotation = subTreeReader.GetAttribute("rotation").ToSingle();
                            attributeDisplay20.Size = subTreeReader.GetAttribute("size").DecodeSizeF();
                        }

                        // All attributes have been read by now, so any nested content is skipped.
                        IgnoreElement(subTreeReader);

                        break;
                    }
                case "source":
                    {
                        // Same orientation rule as for items: a source child gives (other, this)
                        // and a target child gives (this, other).
                        var shape2ShapeRelation = new Relation { SourceKey = ReadSourceKey(subTreeReader), TargetKey = entityKey };
                        _shapeToShapeRelations.Add(shape2ShapeRelation);
                        break;
                    }
                case "target":
                    {
                        var shape2ShapeRelation = new Relation { SourceKey = entityKey, TargetKey = ReadTargetKey(subTreeReader) };
                        _shapeToShapeRelations.Add(shape2ShapeRelation);
                        break;
                    }
                default:
                    {
                        IgnoreElement(subTreeReader);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Returns the key attribute of a source element; disposing the subtree reader skips whatever
    /// the element contains.
    /// </summary>
    private string ReadSourceKey(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        return subTreeReader.GetAttribute("key");
    }

    /// <summary>
    /// Same as ReadSourceKey, for target elements.
    /// </summary>
    private string ReadTargetKey(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        return subTreeReader.GetAttribute("key");
    }

    /// <summary>
    /// Creates a transient user named by the name attribute. The password attribute is copied into
    /// the user as it stands. Group memberships come from userGroup children.
    /// </summary>
    private void ReadUser(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var user = _storage.CreateTransientUser(subTreeReader.GetAttribute("name"));
        _transientStorables.Add(user);
        user.OriginApp = subTreeReader.GetAttribute("originApp");
        user.OriginKey = subTreeReader.GetAttribute("originKey");
        user.Password = subTreeReader.GetAttribute("password");
        user.Type = subTreeReader.GetAttribute("type");

        var entityKey = subTreeReader.GetAttribute("entityKey");
        if (!string.IsNullOrEmpty(entityKey))
        {
            AddPrimaryKeyMapping(entityKey, user.PrimaryKey);
        }

        var entityToReleaseVersionEntityRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("releaseVersionEntityKey") };

        if (!string.IsNullOrWhiteSpace(entityToReleaseVersionEntityRelation.TargetKey))
        {
            _entityToReleaseVersionEntityRelations.Add(entityToReleaseVersionEntityRelation);
        }

        while (subTreeReader.Read())
        {
            if (subTreeReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            switch (subTreeReader.Name)
            {
                case "attribute":
                    {
                        ReadAttribute(subTreeReader, user);
                        break;
                    }
                case "userGroup":
                    {
                        // Queues membership in the group whose entityKey is given by key, then
                        // skips the element's content.
                        var user2UserGroupRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("key") };
                        _userToUserGroupRelations.Add(user2UserGroupRelation);
                        IgnoreElement(subTreeReader);
                        break;
                    }
                default:
                    {
                        IgnoreElement(subTreeReader);
                        break;
                    }
            }
        }
    }

    /// <summary>
    /// Creates a transient user group. Users refer to it through its entityKey, which the key map
    /// resolves in ResolveRelations.
    /// </summary>
    private void ReadUserGroup(XmlReader reader)
    {
        using var subTreeReader = reader.ReadSubtree();
        subTreeReader.Read();
        var userGroup = _storage.CreateTransientUserGroup();
        _transientStorables.Add(userGroup);
        userGroup.OriginApp = subTreeReader.GetAttribute("originApp");
        userGroup.OriginKey = subTreeReader.GetAttribute("originKey");
        userGroup.Type = subTreeReader.GetAttribute("type");

        var entityKey = subTreeReader.GetAttribute("entityKey");
        if (!string.IsNullOrEmpty(entityKey))
        {
            AddPrimaryKeyMapping(entityKey, userGroup.PrimaryKey);
        }

        var entityToReleaseVersionEntityRelation = new Relation { SourceKey = entityKey, TargetKey = subTreeReader.GetAttribute("releaseVersionEntityKey") };

        if (!string.IsNullOrWhiteSpace(entityToReleaseVersionEntityRelation.TargetKey))
        {
            _entityToReleaseVersionEntityRelations.Add(entityToReleaseVersionEntityRelation);
        }

        while (subTreeReader.Read())
        {
            if (subTreeReader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            if (subTreeReader.Name == "attribute")
            {
                ReadAttribute(subTreeReader, userGroup);
            }
            else
            {
                IgnoreElement(subTreeReader);
            }
        }
    }

    /// <summary>
    /// Turns each queued relation into a real link. A relation applies only when both keys are in
    /// the primary key map and both loaded objects have the expected types; otherwise it is dropped
    /// without notice. Each list is cleared after its pass. Font style links differ: the display is
    /// held directly and receives the font style's primary key rather than a loaded object.
    /// </summary>
    private void ResolveRelations()
    {
        foreach (var attributeDisplayFontStyleRelation in _attributeDisplayFontStyleRelations)
        {
            if (attributeDisplayFontStyleRelation.AttributeDisplay is not null &&
                _primaryKeyMap.TryGetValue(attributeDisplayFontStyleRelation.FontStyleKey, out var primaryKey))
            {
                attributeDisplayFontStyleRelation.AttributeDisplay.FontStyleKey = primaryKey;
            }
        }

        _attributeDisplayFontStyleRelations.Clear();

        foreach (var shape2ShapeRelation in _shapeToShapeRelations)
        {
            // Example: a shape with key s1 listing target s2 queued (s1, s2). If both keys map and
            // both load as shapes, s1 gets AddTargetShape(s2).
            if (_primaryKeyMap.TryGetValue(shape2ShapeRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(shape2ShapeRelation.TargetKey, out var target))
            {
                if (source.Load() is IShape sourceShape)
                {
                    if (target.Load() is IShape targetShape)
                    {
                        sourceShape.AddTargetShape(targetShape);
                    }
                }
            }
        }

        _shapeToShapeRelations.Clear();

        foreach (var shape2ItemRelation in _shapeToItemRelations)
        {
            if (_primaryKeyMap.TryGetValue(shape2ItemRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(shape2ItemRelation.TargetKey, out var target))
            {
                if (source.Load() is IShape shape)
                {
                    if (target.Load() is IItem item)
                    {
                        shape.Item = item;
                    }
                }
            }
        }

        _shapeToItemRelations.Clear();

        foreach (var shape2DiagramRelation in _shapeToDiagramRelations)
        {
            if (_primaryKeyMap.TryGetValue(shape2DiagramRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(shape2DiagramRelation.TargetKey, out var target))
            {
                if (source.Load() is IShape shape)
                {
                    if (target.Load() is IDiagram diagram)
                    {
                        shape.Diagram = diagram;
                    }
                }
            }
        }

        _shapeToDiagramRelations.Clear();

        foreach (var item2LinkedDiagramRelation in _itemToLinkedDiagramRelations)
        {
            if (_primaryKeyMap.TryGetValue(item2LinkedDiagramRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(item2LinkedDiagramRelation.TargetKey, out var target))
            {
                if (source.Load() is IItem item)
                {
                    if (target.Load() is IDiagram diagram)
                    {
                        item.AddLinkedDiagram(diagram);
                    }
                }
            }
        }

        _itemToLinkedDiagramRelations.Clear();

        foreach (var item2ItemRelation in _itemToItemRelations)
        {
            if (_primaryKeyMap.TryGetValue(item2ItemRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(item2ItemRelation.TargetKey, out var target))
            {
                if (source.Load() is IItem firstItem)
                {
                    if (target.Load() is IItem secondItem)
                    {
                        firstItem.AddTargetItem(secondItem);
                    }
                }
            }
        }

        _itemToItemRelations.Clear();

        foreach (var item2ParentFolderRelation in _itemToParentFolderRelations)
        {
            if (_primaryKeyMap.TryGetValue(item2ParentFolderRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(item2ParentFolderRelation.TargetKey, out var target))
            {
                if (source.Load() is IItem item)
                {
                    if (target.Load() is IFolder folder)
                    {
                        item.Parent = folder;
                    }
                }
            }
        }

        _itemToParentFolderRelations.Clear();

        foreach (var lane2DiagramRelation in _laneToDiagramRelations)
        {
            if (_primaryKeyMap.TryGetValue(lane2DiagramRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(lane2DiagramRelation.TargetKey, out var target))
            {
                if (source.Load() is ILane lane)
                {
                    if (target.Load() is IDiagram diagram)
                    {
                        lane.Diagram = diagram;
                    }
                }
            }
        }

        _laneToDiagramRelations.Clear();

        foreach (var diagram2ParentFolderRelation in _diagramToParentFolderRelations)
        {
            if (_primaryKeyMap.TryGetValue(diagram2ParentFolderRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(diagram2ParentFolderRelation.TargetKey, out var target))
            {
                if (source.Load() is IDiagram diagram)
                {
                    if (target.Load() is IFolder folder)
                    {
                        diagram.Parent = folder;
                    }
                }
            }
        }

        _diagramToParentFolderRelations.Clear();

        foreach (var folderToParentFolderRelation in _folderToParentFolderRelations)
        {
            if (_primaryKeyMap.TryGetValue(folderToParentFolderRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(folderToParentFolderRelation.TargetKey, out var target))
            {
                if (source.Load() is IFolder childFolder)
                {
                    if (target.Load() is IFolder parentFolder)
                    {
                        childFolder.Parent = parentFolder;
                    }
                }
            }
        }

        _folderToParentFolderRelations.Clear();

        foreach (var user2UserGroupRelation in _userToUserGroupRelations)
        {
            if (_primaryKeyMap.TryGetValue(user2UserGroupRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(user2UserGroupRelation.TargetKey, out var target))
            {
                if (source.Load() is IUser user)
                {
                    if (target.Load() is IUserGroup userGroup)
                    {
                        user.AddUserGroup(userGroup);
                    }
                }
            }
        }

        _userToUserGroupRelations.Clear();

        // Covers every entity kind at once. Source and target only need to load as IEntity, so the
        // two can be of different kinds.
        foreach (var entityToReleaseVersionEntityRelation in _entityToReleaseVersionEntityRelations)
        {
            if (_primaryKeyMap.TryGetValue(entityToReleaseVersionEntityRelation.SourceKey, out var source) &&
                _primaryKeyMap.TryGetValue(entityToReleaseVersionEntityRelation.TargetKey, out var target))
            {
                if (source.Load() is IEntity entity)
                {
                    if (target.Load() is IEntity releaseVersionEntity)
                    {
                        entity.ReleaseVersionEntity = releaseVersionEntity;
                    }
                }
            }
        }

        _entityToReleaseVersionEntityRelations.Clear();
    }

    /// <summary>
    /// Pairs an attribute display object with the XML key of its font style until ResolveRelations
    /// runs.
    /// </summary>
    private sealed class AttributeDisplayFontStyleRelation
    {
        internal IAttributeDisplay AttributeDisplay
        {
            get;
            set;
        }

        internal string FontStyleKey
        {
            get;
            set;
        }
    }

    /// <summary>
    /// One membership of an entity in a named hierarchy, held as XML keys. ParentEntityKey is null
    /// when the hierarchy element has no hierarchyParentKey.
    /// </summary>
    private sealed class HierarchyRelation(string hierarchyName, string entityKey, string parentEntityKey)
    {
        internal string EntityKey { get; } = entityKey;

        internal string HierarchyName { get; } = hierarchyName;

        internal string ParentEntityKey { get; } = parentEntityKey;
    }

    /// <summary>
    /// A deferred link between two XML entityKeys. SourceKey names the entity that receives the
    /// link in ResolveRelations, and TargetKey names the one it points to.
    /// </summary>
    private sealed class Relation
    {
        internal string SourceKey
        {
            get;
            set;
        }

        internal string TargetKey
        {
            get;
            set;
        }
    }
}
