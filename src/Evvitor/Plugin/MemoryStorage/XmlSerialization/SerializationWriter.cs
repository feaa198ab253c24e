/*
 * Writes the persistent contents of a storage as one indented XML document under a "storage" root
 * element. The static Write methods create or accept an XmlWriter and wrap it in a private
 * instance. That instance runs a SearchArgs query, writes one element per entity (chosen by the
 * entity's interface type), and then writes the consolidated origin keys. Every primary key is
 * replaced by a short string ("k0", "k1", ...) that is cached in _keyStrings for that instance, so
 * a reference and the entity it points to carry the same string within one document. The helper
 * methods write child elements into whatever element is open, so they must be called between that
 * element's start and end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

using Microsoft.VisualBasic;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Storage;

namespace Evvitor.Plugin.MemoryStorage.XmlSerialization
{
    #region Internal classes

    /// <summary>
    /// Gives LinkedList&lt;T&gt; a public Add that appends at the tail. LinkedList&lt;T&gt;
    /// implements ICollection&lt;T&gt;.Add only explicitly, and collection initializer syntax needs
    /// an accessible Add to bind to.
    /// </summary>
    internal static class LinkedListExtensions
    {
        public static void Add<T>(this LinkedList<T> that, T item)
        {
            that.AddLast(item);
        }
    }

    #endregion

    public sealed class SerializationWriter : IDisposable
    {
        #region Properties and events

        /// <summary>
        /// Holds the hierarchy of the storage passed to the constructor, or null when that storage
        /// does not implement IStorageHierarchySupport; WriteHierarchy then falls back to each
        /// entity's own storage.
        /// </summary>
        readonly IReadonlyStorageHierarchy _hierarchy;

        /// <summary>
        /// Maps each primary key seen so far to its generated string. It uses the default comparer,
        /// so keys must be comparable, and two keys that compare equal share one string.
        /// </summary>
        readonly SortedDictionary<IPrimaryKey, String> _keyStrings;
        readonly XmlWriter                             _writer;

        #endregion

        #region Construction and destruction

        /// <summary>
        /// Reachable only through the static Write method. The hierarchy is fetched once here and
        /// reused for every entity in the run.
        /// </summary>
        private SerializationWriter(XmlWriter writer, IStorage storage)
        {
            _writer = writer;
            _hierarchy = (storage as IStorageHierarchySupport)?.GetHierarchy();
            _keyStrings = new SortedDictionary<IPrimaryKey, String>();
        }

        #endregion

        #region Operations

        /// <summary>
        /// CloseOutput follows closeStream, so passing false leaves the stream open for the caller
        /// after the document is finished. Indent is on, so each element starts on its own line.
        /// </summary>
        public static void Write(Stream stream, Boolean compressedWriting, IStorage storage,
                                 IDictionary<String, Tuple<String, DateTime>> consolidatedOriginKeys,
                                 Boolean                                      closeStream = true)
        {
            var settings = new XmlWriterSettings { CloseOutput = closeStream, Indent = true };
            using (var writer = XmlWriter.Create(stream, settings))
            {
                Write(writer, storage, consolidatedOriginKeys);
            }
        }

        /// <summary>
        /// The instance's Dispose closes the given writer when this returns, even on an exception,
        /// so the caller cannot keep writing to it afterwards. The end-of-serialization event is
        /// logged only when the inner Write completes. Both timestamps are UTC in the "u" format,
        /// and the duration is the TimeSpan's default text.
        /// </summary>
        public static void Write(XmlWriter writer, IStorage storage,
                                 IDictionary<String, Tuple<String, DateTime>> consolidatedOriginKeys)
        {
            using (var wr = new SerializationWriter(writer, storage))
            {
                var startTime = DateTime.UtcNow;
                ExternalServices.SystemEventLog.LogEvent(wr.GetType(), TraceEventType.Information, 0,
                                                         "Begin of storage serialization: {0}",
                                                         startTime.ToString("u"));

                wr.Write(storage, consolidatedOriginKeys);

                var endTime = DateTime.UtcNow;
                ExternalServices.SystemEventLog.LogEvent(wr.GetType(), TraceEventType.Information, 0,
                                                         "End of storage serialization: {0}, Duration: {1}",
                                                         endTime.ToString("u"), (endTime - startTime).ToString());
            }
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Closing flushes any buffered output; whether the underlying stream also closes depends
        /// on the writer's CloseOutput setting.
        /// </summary>
        public void Dispose()
        {
            if (_writer != null)
            {
                _writer.Close();
            }
        }

        #endregion

        #region Auxiliary methods

        /// <summary>
        /// Returns the cached string for a known key. For a new key it builds "k" plus the
        /// dictionary's count, read before insertion, and stores it. Example: the first new key
        /// gets "k0"; the next new key gets "k1"; the first key again returns "k0". A key can get
        /// its string while it is only being referenced, before its own entity element is written.
        /// A null key returns an empty string and logs a warning, which is why several callers
        /// check for null first.
        /// </summary>
        String GetEntityKeyString(IPrimaryKey primaryKey)
        {
            // Get a string representation of the key.
            String key = String.Empty;

            if (primaryKey != null)
            {
                if (!_keyStrings.TryGetValue(primaryKey, out key))
                {
                    _keyStrings[primaryKey] = key = "k" + _keyStrings.Count;
                }
            }

            if (primaryKey == null)
            {
                ExternalServices.SystemEventLog.LogEvent(GetType(), TraceEventType.Warning, 0, "Element has no PrimaryKey.");
            }

            return key;
        }

        /// <summary>
        /// Root element order: every persistent entity in query order, then all
        /// consolidatedOriginKey elements. WriteStartDocument(true) marks the document as
        /// standalone.
        /// </summary>
        void Write(IStorage storage, IDictionary<String, Tuple<String, DateTime>> consolidatedOriginKeys)
        {
            _writer.WriteStartDocument(true);
            _writer.WriteStartElement("storage");

            var args = new SearchArgs();
            // The query fills SearchResult. Each result is cast to IEntity by the foreach, so a
            // result of another type would throw InvalidCastException.
            storage.Execute(args);

            foreach (IEntity entity in args.SearchResult)
            {
                if (!entity.IsPersistent)
                {
                    // Skip non persistent entities.
                    continue;
                }
                // The checks run in this order and the first match wins, so an entity implementing
                // several of these interfaces is written once, under the earliest one. An entity
                // matching none of them is skipped without output.
                if (entity is IShape shape)
                {
                    WriteEntity(shape);
                }
                else if (entity is IItem item)
                {
                    WriteEntity(item);
                }
                else if (entity is ILane lane)
                {
                    WriteEntity(lane);
                }
                else if (entity is IDiagram diagram)
                {
                    WriteEntity(diagram);
                }
                else if (entity is IFolder folder)
                {
                    WriteEntity(folder);
                }
                else if (entity is IFontStyle fontStyle)
                {
                    WriteEntity(fontStyle);
                }
                else if (entity is IUser user)
                {
                    WriteEntity(user);
                }
                else if (entity is IUserGroup userGroup)
                {
                    WriteEntity(userGroup);
                }
                else if (entity is IFile file)
                {
                    WriteEntity(file);
                }
            }

            // A null dictionary just means no entries are written. The "d" format with invariant
            // culture gives only the date as MM/dd/yyyy, so the time part of Item2 is not kept.
            if (consolidatedOriginKeys != null)
            {
                foreach (var entry in consolidatedOriginKeys)
                {
                    _writer.WriteStartElement("consolidatedOriginKey");
                    _writer.WriteAttributeString("source", entry.Key);
                    _writer.WriteAttributeString("target", entry.Value.Item1);
                    _writer.WriteAttributeString("date", entry.Value.Item2.ToString("d", CultureInfo.InvariantCulture));
                    _writer.WriteEndElement();
                }
            }

            _writer.WriteEndElement();
            _writer.WriteEndDocument();
        }

        /// <summary>
        /// Writes one "attribute" element per attribute, in enumeration order, inside the currently
        /// open entity element.
        /// </summary>
        void WriteAttributes(IEnumerable<IAttribute> attributes)
        {
            foreach (var attribute in attributes)
            {
                _writer.WriteStartElement("attribute");

                // Defaults for a null value: dataType "System.Object" and an empty value string.
                // The attributes are still written, so a null value survives as this pair.
                var dataType = typeof (object).ToString();
                var value = String.Empty;

                if (attribute.Value != null)
                {
                    var type = attribute.Value.GetType();
                    // The type's full name, a comma, then its assembly's simple name. For a String
                    // value this starts with "System.String, " and is followed by the name of the
                    // assembly that defines String.
                    dataType = String.Format("{0}, {1}", type.FullName, type.Assembly.GetName().Name);
                    value = ExternalServices.Serializer.Serialize(attribute.Value);
                }

                _writer.WriteAttributeString("culture", attribute.Culture.LCID.ToString());
                _writer.WriteAttributeString("type", attribute.Type);
                _writer.WriteAttributeString("dataType", dataType);
                // Writing the serialized text can throw, for example on characters the XmlWriter
                // rejects. The error is logged and rethrown with its stack intact, which aborts
                // the whole document.
                try
                {
                    _writer.WriteAttributeString("value", value);
                }
                catch (Exception exc)
                {
                    LoggingUtility.LogException(ExternalServices.SystemEventLog, exc, 0, null,
                                                TraceEventType.Error, false);
                    throw;
                }

                _writer.WriteEndElement();
            }
        }

        /// <summary>
        /// The "brush" element is always written. An empty brush produces it with no attributes or
        /// children, so a reader can tell an empty brush from a missing one. Only LinearGradient
        /// data gets a child element; other Data values add nothing.
        /// </summary>
        void WriteBrush(BrushInfo brush)
        {
            _writer.WriteStartElement("brush");
            if (!brush.IsEmpty)
            {
                _writer.WriteAttributeString("color", brush.Color.Encode());
                _writer.WriteAttributeString("hatch", brush.Hatch.ToString());
                _writer.WriteAttributeString("style", brush.Style.ToString());
                _writer.WriteAttributeString("type", brush.Type.ToString());

                if (brush.Data is BrushInfo.LinearGradient linearGradient)
                {
                    _writer.WriteStartElement("linearGradient");
                    // Angle is nullable. It becomes an empty string when unset, otherwise it uses
                    // invariant culture so the decimal separator does not depend on the current
                    // culture.
                    _writer.WriteAttributeString("angle",
                                                 linearGradient.Angle != null && linearGradient.Angle.HasValue
                                                     ? linearGradient.Angle.Value.ToString(
                                                                                           CultureInfo
                                                                                              .InvariantCulture)
                                                     : String.Empty);
                    _writer.WriteAttributeString("endingColor", linearGradient.EndingColor.Encode());
                    _writer.WriteAttributeString("mode", linearGradient.Mode.ToString());
                    _writer.WriteAttributeString("startingColor", linearGradient.StartingColor.Encode());
                    _writer.WriteEndElement();                    
                }
            }
            _writer.WriteEndElement();
        }

        /// <summary>
        /// The culture's LCID is always written. The LOGFONT fields and the color are added only
        /// when the font is not empty.
        /// </summary>
        void WriteCultureSpecificFont(CultureInfo culture, FontInfo font)
        {
            _writer.WriteStartElement("cultureSpecificFont");
            _writer.WriteAttributeString("culture", culture.LCID.ToString());
            if (!font.IsEmpty)
            {
                _writer.WriteAttributeString("color", font.Color.Encode());
                _writer.WriteAttributeString("charSet", font.LogFont.CharSet.ToString());
                _writer.WriteAttributeString("clipPrecision", font.LogFont.ClipPrecision.ToString());
                _writer.WriteAttributeString("escapement", font.LogFont.Escapement.ToString());
                _writer.WriteAttributeString("faceName", font.LogFont.FaceName);
                _writer.WriteAttributeString("height", font.LogFont.Height.ToString());
                _writer.WriteAttributeString("italic", font.LogFont.Italic.ToString());
                _writer.WriteAttributeString("orientation", font.LogFont.Orientation.ToString());
                _writer.WriteAttributeString("outPrecision", font.LogFont.OutPrecision.ToString());
                _writer.WriteAttributeString("pitchAndFamily", font.LogFont.PitchAndFamily.ToString());
                _writer.WriteAttributeString("quality", font.LogFont.Quality.ToString());
                _writer.WriteAttributeString("strikeOut", font.LogFont.StrikeOut.ToString());
                _writer.WriteAttributeString("underline", font.LogFont.Underline.ToString());
                _writer.WriteAttributeString("weight", font.LogFont.Weight.ToString());
                _writer.WriteAttributeString("width", font.LogFont.Width.ToString());
            }
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Child order is fixed: pen, brush, sourceArrow, targetArrow, attributes, attributeDisplay
        /// elements, then source and target keys. releaseVersionEntityKey is present only when the
        /// shape has a release version entity.
        /// </summary>
        void WriteEntity(IShape shape)
        {
            _writer.WriteStartElement("shape");
            _writer.WriteAttributeString("entityKey", GetEntityKeyString(shape.PrimaryKey));
            // DiagramKey and ItemKey are passed unchecked, so a null key yields an empty attribute
            // and a logged warning.
            _writer.WriteAttributeString("diagramKey", GetEntityKeyString(shape.DiagramKey));
            _writer.WriteAttributeString("itemKey", GetEntityKeyString(shape.ItemKey));
            _writer.WriteAttributeString("originApp", shape.OriginApp);
            _writer.WriteAttributeString("originKey", shape.OriginKey);
            if (shape.ReleaseVersionEntity != null)
            {
                _writer.WriteAttributeString("releaseVersionEntityKey",
                                             GetEntityKeyString(shape.ReleaseVersionEntity.PrimaryKey));
            }
            _writer.WriteAttributeString("type", shape.Type);
            _writer.WriteAttributeString("hasShadow", shape.HasShadow.ToString());
            _writer.WriteAttributeString("isActive", shape.IsActive.ToString());
            _writer.WriteAttributeString("isVisible", shape.IsVisible.ToString());
            _writer.WriteAttributeString("position", shape.Position.Encode());
            _writer.WriteAttributeString("size", shape.Size.Encode());
            _writer.WriteAttributeString("points", shape.Points.Encode());
            WritePen(shape.Pen);
            WriteBrush(shape.Brush);
            // Each arrow element nests its own pen and brush, written by the same helpers as the
            // shape's.
            _writer.WriteStartElement("sourceArrow");
            _writer.WriteAttributeString("type", shape.SourceArrow.Type.ToString());
            WritePen(shape.SourceArrow.Pen);
            WriteBrush(shape.SourceArrow.Brush);
            _writer.WriteEndElement();
            _writer.WriteStartElement("targetArrow");
            _writer.WriteAttributeString("type", shape.TargetArrow.Type.ToString());
            WritePen(shape.TargetArrow.Pen);
            WriteBrush(shape.TargetArrow.Brush);
            _writer.WriteEndElement();
            WriteAttributes(shape.GetAttributes());
            foreach (IAttributeDisplay attributeDisplay in
                shape.GetAttributeDisplays())
            {
                _writer.WriteStartElement("attributeDisplay");
                _writer.WriteAttributeString("alignment", attributeDisplay.Alignment.ToString());
                _writer.WriteAttributeString("displayFlags", attributeDisplay.DisplayFlags.ToString());
                // A null FontStyleKey is checked here to produce an empty string without
                // triggering the missing-key warning.
                _writer.WriteAttributeString("fontStyleKey", attributeDisplay.FontStyleKey != null ? GetEntityKeyString(attributeDisplay.FontStyleKey) : String.Empty);
                _writer.WriteAttributeString("offset", attributeDisplay.Offset.Encode());
                _writer.WriteAttributeString("orderNum", attributeDisplay.OrderNum.ToString());
                _writer.WriteAttributeString("port", attributeDisplay.Port.ToString());
                _writer.WriteAttributeString("type", attributeDisplay.Type);

                // rotation and size are written only for displays that implement
                // IAttributeDisplay2, so older displays omit both attributes.
                if (attributeDisplay is IAttributeDisplay2 attributeDisplay2)
                {
                    _writer.WriteAttributeString("rotation", attributeDisplay2.Rotation.ToString());
                    _writer.WriteAttributeString("size", attributeDisplay2.Size.Encode());
                }

                _writer.WriteEndElement();
            }
            // Connected shapes are written as key references only; their own elements come from
            // the main loop.
            foreach (IShape sourceShape in shape.GetSourceShapes())
            {
                WriteSourceKey(sourceShape.PrimaryKey);
            }
            foreach (IShape targetShape in shape.GetTargetShapes())
            {
                WriteTargetKey(targetShape.PrimaryKey);
            }
            _writer.WriteEndElement();
        }

        /// <summary>
        /// parentKey is empty for a root item. Children follow in order: attributes, source keys,
        /// target keys, linkedDiagram keys, then hierarchies last.
        /// </summary>
        void WriteEntity(IItem item)
        {
            _writer.WriteStartElement("item");
            _writer.WriteAttributeString("entityKey", GetEntityKeyString(item.PrimaryKey));
            _writer.WriteAttributeString("parentKey", item.ParentKey != null ? GetEntityKeyString(item.ParentKey) : String.Empty);
            _writer.WriteAttributeString("originApp", item.OriginApp);
            _writer.WriteAttributeString("originKey", item.OriginKey);
            if (item.ReleaseVersionEntity != null)
            {
                _writer.WriteAttributeString("releaseVersionEntityKey",
                                             GetEntityKeyString(item.ReleaseVersionEntity.PrimaryKey));
            }
            _writer.WriteAttributeString("kind", item.Kind.ToString());
            _writer.WriteAttributeString("type", item.Type);
            WriteAttributes(item.GetAttributes());
            foreach (IItem sourceItem in item.GetSourceItems())
            {
                WriteSourceKey(sourceItem.PrimaryKey);
            }
            foreach (IItem targetItem in item.GetTargetItems())
            {
                WriteTargetKey(targetItem.PrimaryKey);
            }
            foreach (IDiagram linkedDiagram in item.GetLinkedDiagrams())
            {
                _writer.WriteStartElement("linkedDiagram");
                _writer.WriteAttributeString("key", GetEntityKeyString(linkedDiagram.PrimaryKey));
                _writer.WriteEndElement();
            }
            WriteHierarchy(item);
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Lanes carry geometry plus pen and brush like shapes, but have no arrows, connections or
        /// hierarchy.
        /// </summary>
        void WriteEntity(ILane lane)
        {
            _writer.WriteStartElement("lane");
            _writer.WriteAttributeString("entityKey", GetEntityKeyString(lane.PrimaryKey));
            _writer.WriteAttributeString("diagramKey", GetEntityKeyString(lane.DiagramKey));
            _writer.WriteAttributeString("originApp", lane.OriginApp);
            _writer.WriteAttributeString("originKey", lane.OriginKey);
            if (lane.ReleaseVersionEntity != null)
            {
                _writer.WriteAttributeString("releaseVersionEntityKey",
                                             GetEntityKeyString(lane.ReleaseVersionEntity.PrimaryKey));
            }
            _writer.WriteAttributeString("orientation", lane.Orientation.ToString());
            _writer.WriteAttributeString("type", lane.Type);
            _writer.WriteAttributeString("position", lane.Position.Encode());
            _writer.WriteAttributeString("size", lane.Size.Encode());
            WritePen(lane.Pen);
            WriteBrush(lane.Brush);
            WriteAttributes(lane.GetAttributes());
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Like an item but without kind, connections or linked diagrams; hierarchy placement is
        /// written after the attributes.
        /// </summary>
        void WriteEntity(IDiagram diagram)
        {
            _writer.WriteStartElement("diagram");
            _writer.WriteAttributeString("entityKey", GetEntityKeyString(diagram.PrimaryKey));
            _writer.WriteAttributeString("parentKey", diagram.ParentKey != null ? GetEntityKeyString(diagram.ParentKey) : String.Empty);
            _writer.WriteAttributeString("originApp", diagram.OriginApp);
            _writer.WriteAttributeString("originKey", diagram.OriginKey);
            if (diagram.ReleaseVersionEntity != null)
            {
                _writer.WriteAttributeString("releaseVersionEntityKey",
                                             GetEntityKeyString(diagram.ReleaseVersionEntity.PrimaryKey));
            }
            _writer.WriteAttributeString("type", diagram.Type);
            WriteAttributes(diagram.GetAttributes());
            WriteHierarchy(diagram);
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Folders carry only their identity, origin and parent attributes plus the attribute list.
        /// </summary>
        void WriteEntity(IFolder folder)
        {
            _writer.WriteStartElement("folder");
            _writer.WriteAttributeString("entityKey", GetEntityKeyString(folder.PrimaryKey));
            _writer.WriteAttributeString("parentKey", folder.ParentKey != null ? GetEntityKeyString(folder.ParentKey) : String.Empty);
            _writer.WriteAttributeString("originApp", folder.OriginApp);
            _writer.WriteAttributeString("originKey", folder.OriginKey);
            if (folder.ReleaseVersionEntity != null)
            {
                _writer.WriteAttributeString("releaseVersionEntityKey",
                                             GetEntityKeyString(folder.ReleaseVersionEntity.PrimaryKey));
            }
            WriteAttributes(folder.GetAttributes());
            _writer.WriteEndElement();
        }

        void WriteEntity(IFontStyle fontStyle)
        {
            _writer.WriteStartElement("fontStyle");
            _writer.WriteAttributeString("entityKey", GetEntityKeyString(fontStyle.PrimaryKey));
            _writer.WriteAttributeString("originApp", fontStyle.OriginApp);
            _writer.WriteAttributeString("originKey", fontStyle.OriginKey);
            if (fontStyle.ReleaseVersionEntity != null)
            {
                _writer.WriteAttributeString("releaseVersionEntityKey",
                                             GetEntityKeyString(fontStyle.ReleaseVersionEntity.PrimaryKey));
            }
            // One cultureSpecificFont element per culture returned by GetCultures, all written
            // before the attribute list.
            foreach (CultureInfo culture in fontStyle.GetCultures())
            {
                WriteCultureSpecificFont(culture, fontStyle.GetCultureFont(culture));
            }
            WriteAttributes(fontStyle.GetAttributes());
            _writer.WriteEndElement();
        }

        void WriteEntity(IUser user)
        {
            _writer.WriteStartElement("user");
            _writer.WriteAttributeString("entityKey", GetEntityKeyString(user.PrimaryKey));
            _writer.WriteAttributeString("originApp", user.OriginApp);
            _writer.WriteAttributeString("originKey", user.OriginKey);
            if (user.ReleaseVersionEntity != null)
            {
                _writer.WriteAttributeString("releaseVersionEntityKey",
                                             GetEntityKeyString(user.ReleaseVersionEntity.PrimaryKey));
            }
            _writer.WriteAttributeString("type", user.Type);
            WriteAttributes(user.GetAttributes());
            // Group membership is written as nested "userGroup" elements that carry a "key"
            // attribute. This differs from the top-level userGroup entity element, which carries
            // "entityKey".
            foreach (IUserGroup userGroup in
                user.GetUserGroups())
            {
                _writer.WriteStartElement("userGroup");
                _writer.WriteAttributeString("key", GetEntityKeyString(userGroup.PrimaryKey));
                _writer.WriteEndElement();
            }
            _writer.WriteEndElement();
        }

        void WriteEntity(IUserGroup userGroup)
        {
            _writer.WriteStartElement("userGroup");
            _writer.WriteAttributeString("entityKey", GetEntityKeyString(userGroup.PrimaryKey));
            // The name attribute is read from the "AT_ID" attribute using invariant culture.
            _writer.WriteAttributeString("name", StorageUtility.GetAttributeValue<String>(userGroup, "AT_ID", CultureInfo.InvariantCulture));
            _writer.WriteAttributeString("type", userGroup.Type);
            _writer.WriteAttributeString("originApp", userGroup.OriginApp);
            _writer.WriteAttributeString("originKey", userGroup.OriginKey);
            if (userGroup.ReleaseVersionEntity != null)
            {
                _writer.WriteAttributeString("releaseVersionEntityKey",
                                             GetEntityKeyString(userGroup.ReleaseVersionEntity.PrimaryKey));
            }
            WriteAttributes(userGroup.GetAttributes());
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Files record name, extension and MIME type as attributes; the remaining data goes
        /// through the attribute list.
        /// </summary>
        void WriteEntity(IFile file)
        {
            _writer.WriteStartElement("file");
            _writer.WriteAttributeString("entityKey", GetEntityKeyString(file.PrimaryKey));
            _writer.WriteAttributeString("name", file.Name);
            _writer.WriteAttributeString("type", file.Type);
            _writer.WriteAttributeString("extension", file.Extension);
            _writer.WriteAttributeString("mimeType", file.MimeType);
            _writer.WriteAttributeString("originApp", file.OriginApp);
            _writer.WriteAttributeString("originKey", file.OriginKey);
            if (file.ReleaseVersionEntity != null)
            {
                _writer.WriteAttributeString("releaseVersionEntityKey",
                                             GetEntityKeyString(file.ReleaseVersionEntity.PrimaryKey));
            }
            WriteAttributes(file.GetAttributes());
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Writes no element when the entity is null, no hierarchy is available, or the entity has
        /// no nodes. A "hierarchies" element therefore appears only when it will contain at least
        /// one entry.
        /// </summary>
        void WriteHierarchy(IEntity entity)
        {
            if (entity == null)
            {
                return;
            }

            // The storage-level hierarchy from the constructor takes precedence; otherwise the
            // entity's own storage is asked for one on every call.
            IReadonlyStorageHierarchy hierarchy = _hierarchy ?? (entity.Storage as IStorageHierarchySupport)?.GetHierarchy();
            if (hierarchy == null)
            {
                return;
            }

            IEnumerable<IHierarchyNode> nodes = hierarchy.GetNodes(entity.PrimaryKey);
            if (nodes.IsEmpty())
            {
                return;
            }

            _writer.WriteStartElement("hierarchies");
            foreach (IHierarchyNode node in nodes)
            {
                // The parent is looked up within the node's own hierarchy. A node without a parent
                // gives a null key, which GetEntityKeyString turns into an empty
                // hierarchyParentKey and a logged warning.
                IHierarchyNode parentNode = hierarchy.GetParentNode(node.Key, node.HierarchyName);

                _writer.WriteStartElement("hierarchy");
                _writer.WriteAttributeString("hierarchyName", node.HierarchyName);
                _writer.WriteAttributeString("hierarchyParentKey", GetEntityKeyString(parentNode?.Key));
                _writer.WriteEndElement();
            }
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Like WriteBrush, this always writes the "pen" element. Width uses invariant culture, so
        /// 1.5 is written as "1.5" in every locale.
        /// </summary>
        void WritePen(PenInfo pen)
        {
            _writer.WriteStartElement("pen");
            if (!pen.IsEmpty)
            {
                _writer.WriteAttributeString("color", pen.Color.Encode());
                _writer.WriteAttributeString("style", pen.Style.ToString());
                _writer.WriteAttributeString("width", pen.Width.ToString(CultureInfo.InvariantCulture));
            }
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a single "source" element holding the mapped key string, not the entity itself.
        /// </summary>
        void WriteSourceKey(IPrimaryKey sourceKey)
        {
            _writer.WriteStartElement("source");
            _writer.WriteAttributeString("key", GetEntityKeyString(sourceKey));
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Counterpart of WriteSourceKey; a null key gives an empty key attribute and a warning.
        /// </summary>
        void WriteTargetKey(IPrimaryKey targetKey)
        {
            _writer.WriteStartElement("target");
            _writer.WriteAttributeString("key", GetEntityKeyString(targetKey));
            _writer.WriteEndElement();
        }

        #endregion

        #region SearchArgs private class

        /// <summary>
        /// Query passed to storage.Execute to collect the entities to serialize.
        /// </summary>
        sealed class SearchArgs
            : EntityQuery
        {
            #region Construction and destruction

            /// <summary>
            /// Passes null for every collection, text, paging and context argument, Ignore for all
            /// six filter modes, the default values of LastVersionStrategy and PermissionType, and
            /// null for the remaining argument.
            /// </summary>
            public SearchArgs()
                : base((IEnumerable<Type>) null, (IEnumerable<ItemKind>) null, (IEnumerable<String>) null,
                       (IEnumerable<String>) null, (IEnumerable<CultureInfo>) null, (String) null, (Paging) null,
                       (IContextToken) null, default(LastVersionStrategy),
                       SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore,
                       SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore, SearchArgsFilterMode.Ignore,
                       null, default(PermissionType))
            {
                // Nothing
            }
            #endregion
        }
        #endregion
    }
}
