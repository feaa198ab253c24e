/*
 * Abstract converter operation that links entities to stereotype items by writing an origin key
 * into an attribute. Construction calls Configure, where subclasses register mappings through
 * AddMapping, and then creates each missing stereotype item with its attributes and image link.
 * Every Run overload ends in TryGetMapping and RunOnEntity. An entity matches a mapping when its
 * selection attribute holds the mapping's value type, and then the stereotype origin key is
 * written into the target attribute. For a whole storage, a stored procedure is tried first with
 * the mappings serialised into one string, and the per-entity path runs if that raises an
 * exception or is not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;
public abstract class ConvertSubTypeToStereoTypeBase : CustomOperationBase {
    #region Fields

    /// <summary>
    ///     Mapping per entity type (e.g. objects, connecitons, ...)
    /// </summary>
    private readonly Dictionary<string, List<SubTypeToStereoTypeMapping>> _mappings = [];
    private const string IMAGE_FOLDER = "Overlays";
    /// <summary>
    /// Attribute on the stereotype item that holds its image links; SetStereoTypeImage reads it and
    /// writes it back.
    /// </summary>
    private const string IMAGE_LINK_ATTRIBUTE = "ATX_STEREO_TYPE_IMAGE_LINK";

    #endregion

    #region Constructors and Destructors

    /// <summary>
    /// Mappings are built and stereotype items ensured here, so _mappings is already filled when
    /// any Run overload is called.
    /// </summary>
    protected ConvertSubTypeToStereoTypeBase(IContext context, OperationSetting operationSetting) {
        EnsureStereoTypes(context);
    }

    #endregion

    #region Methods

    /// <summary>
    ///     Set the stereotype image
    /// </summary>
    /// <param name="item">The related item</param>
    /// <param name="mapping">The related mapping</param>
    /// <param name="context">The current context</param>
    private static void SetStereoTypeImage(IItem item, SubTypeToStereoTypeMapping mapping, IContext context) {
        // Mappings without an image name leave the item's links untouched.
        if (string.IsNullOrWhiteSpace(mapping.ImageFileName)) return;
        // Reads the current links, or an empty LinksValue when none are set, so the new link is
        // added to what is already there before the value is written back.
        var links = item.GetAttributeValue<LinksValue>(IMAGE_LINK_ATTRIBUTE, new LinksValue(), null);
        context.FileProtocols.TryGetProtocol("Data", out var fileProtocol);
        // NOTE the image has to match the filename in the context storage folder!
        links.AddLink(fileProtocol, mapping.StereoType, $"{IMAGE_FOLDER}__{mapping.ImageFileName}", null);
        item.SetAttributeValue(IMAGE_LINK_ATTRIBUTE, links);
    }

    /// <inheritdoc />
    public override bool Run(IEnumerable<IEntity> entities, ConverterOptions options) {
        // Entities without a mapping are skipped silently, and the overall result is true whatever
        // each entity returned.
        foreach (var entity in entities) {
            RunOnEntity(entity);
        }
        return true;
    }

    /// <inheritdoc />
    public override bool Run(IStorage storage, ConverterOptions options) {
        // Any exception on the stored procedure path is logged and control falls through to the
        // per-entity implementation below.
        try {
            // let the storage do the work directly
            var support = new EntityQuerySupport();
            // The fast path is taken only when the storage answers the support query and lists
            // stored procedure commands among its supported types.
            if (storage.Execute(support) &&
                support.SupportedCommandTypes.Contains(typeof(IExecuteStoredProcedureCommand))) {
                var foundPartOf = new ExecuteStoredProcedureCommand("evvitor.[ConvertAttributeAndValueForEntityType]");
                // Each mapping becomes five fields joined by "§", and mappings are joined by "||",
                // for example "OT_A§AT_SEL§AT_TO§Val§key1||OT_B§AT_SEL§AT_TO§Other§key2".
                // Stereotype, image and attribute mappings are not sent.
                foundPartOf.Parameters.Add("@config", string.Join("||", _mappings.Values.SelectMany(m => m).Select(m => string.Join("§", m.EntityType, m.FromSelectionValueAttribute, m.ToAttribute, m.FromValueType, m.ToOriginKey))));
                foundPartOf.Parameters.Add("@rowdelimiter", "||");
                foundPartOf.Parameters.Add("@valuedelimiter", "§");
                // The storage's result is returned as it is, so a false result here does not
                // trigger the per-entity fallback; only an exception does.
                return storage.Execute(foundPartOf);
            }
        } catch (Exception e) {
            e.LogException();
        }
        // default implementation using IEntity methods only
        var entities = storage.FindEntities(new[] { typeof(IDiagram), typeof(IItem) }, null, _mappings.Keys, null, null, null, null, null, null, LastVersionStrategy.DetectFromRole, PermissionType.OpenElement);
        // add specific attriubte handling
        return Run(entities, options);
    }

    /// <inheritdoc />
    public override bool Run(IEntity entity, ConverterOptions options) {
        return RunOnEntity(entity);
    }

    /// <summary>
    /// Duplicate entries for an entity type are allowed and appended. Entity types get their list
    /// on first use.
    /// </summary>
    protected void AddMapping(string entityType, string stereoType, string fromSelectionValueAttribute, string toAttribute, string fromValueType, string toOriginKey, string imageFileName, params (string attribute, bool cast, string value)[] attributeMappings) {
        if (!_mappings.ContainsKey(entityType)) _mappings.Add(entityType, []);
        _mappings[entityType].Add(new SubTypeToStereoTypeMapping(entityType, stereoType, fromSelectionValueAttribute, toAttribute, fromValueType, toOriginKey, imageFileName, attributeMappings));
    }

    /// <summary>
    /// Subclasses register their mappings here through AddMapping; it is invoked from
    /// EnsureStereoTypes during construction.
    /// </summary>
    protected abstract void Configure();

    /// <summary>
    ///     Ensure that the stereotypes we want to use do exist.
    /// </summary>
    /// <param name="context">The context.</param>
    private void EnsureStereoTypes(IContext context) {
        // Configure must run before the loop so that _mappings is populated.
        Configure();
        foreach (var mapping in _mappings) {
            foreach (var pair in mapping.Value) {
                // ensure that the new item type does exist
                if (context.Method.FindEntityType(pair.StereoType) == null) continue;
                // An existing stereotype item is left as it is, so attribute values and the image
                // are only applied when the item is first created.
                if (context.Storage.LoadByOriginKey<IItem>(pair.ToOriginKey) != null) continue;
                var ensureConverter = new EnsureItem {
                    KindN = ItemKind.OBJ,
                    Type = pair.StereoType,
                    OriginKey = pair.ToOriginKey
                };
                // A failed EnsureItem stops processing of all remaining mappings, not just this
                // one.
                if (!ensureConverter.Run(context.Storage, null)) return;
                var item = context.Storage.LoadByOriginKey<IItem>(pair.ToOriginKey);
                foreach (var attributeMapping in pair.AttributeMappings) {
                    // With cast set, the value is passed as a text key to SetAttributeByTextKey;
                    // otherwise it is passed as ValueFromAttribute to SetAttributeValue.
                    if (attributeMapping.cast) {
                        var converter = new SetAttributeByTextKey {
                            Type = attributeMapping.attribute,
                            TextKey = attributeMapping.value
                        };
                        converter.Run(item, null);
                    } else {
                        var converter = new SetAttributeValue {
                            Type = attributeMapping.attribute,
                            ValueFromAttribute = attributeMapping.value
                        };
                        converter.Run(item, null);
                    }
                }
                SetStereoTypeImage(item, pair, context);
            }
        }
    }

    /// <summary>
    ///     Run this converter operation on an entity
    /// </summary>
    /// <param name="entity">The entity</param>
    private bool RunOnEntity(IEntity entity) {
        // check if we know this element type and if we can get a mapping
        if (!TryGetMapping(entity, out var mapping)) return false;
        // The stereotype's origin key is stored as a plain string in the target attribute.
        entity.SetAttributeValue(mapping.ToAttribute, mapping.ToOriginKey);
        return true;
    }

    /// <summary>
    ///     Tries to get a mapping for the given entity
    /// </summary>
    /// <param name="entity">The entity.</param>
    /// <param name="mapping">The corresponding mapping.</param>
    /// <returns>true, if the mapping could be found</returns>
    private bool TryGetMapping(IEntity entity, out SubTypeToStereoTypeMapping mapping) {
        mapping = null;
        // Only entity types registered through AddMapping have candidate mappings; other types
        // return false without touching attributes.
        if (!_mappings.TryGetValue(entity?.Type, out var possibleMappings)) return false;
        foreach (var item in possibleMappings) {
            // find the corresponding attribute
            var attribute = entity.GetAttributes(new[] { item.FromSelectionValueAttribute }, null).FirstOrDefault();
            if (attribute == null) continue;
            // The comparison ignores case, so "Process" matches "process". A value that is not a
            // string becomes null and never matches.
            if (!item.FromValueType.Equals(attribute.Value as string, StringComparison.OrdinalIgnoreCase)) continue;
            mapping = item;
            return true;
        }
        return false;
    }

    #endregion

    /// <summary>
    /// Immutable description of one mapping, filled once through the constructor.
    /// </summary>
    public class SubTypeToStereoTypeMapping {

        public SubTypeToStereoTypeMapping(string entityType, string stereoType, string fromSelectionValueAttribute, string toAttribute, string fromValueType, string toOriginKey, string imageFileName, params (string attribute, bool cast, string value)[] attributeMappings) {
            EntityType = entityType;
            StereoType = stereoType;
            FromSelectionValueAttribute = fromSelectionValueAttribute;
            ToAttribute = toAttribute;
            FromValueType = fromValueType;
            ToOriginKey = toOriginKey;
            ImageFileName = imageFileName;
            AttributeMappings = attributeMappings;
        }

        /// <summary>
        /// Each triple names an attribute on the stereotype item; cast chooses the converter, and
        /// value is its text key or source value.
        /// </summary>
        public IEnumerable<(string attribute, bool cast, string value)> AttributeMappings { get; }
        public string EntityType { get; }
        public string FromSelectionValueAttribute { get; }

        public string FromValueType { get; }

        public string ImageFileName { get; }

        public string StereoType { get; }

        public string ToAttribute { get; }

        public string ToOriginKey { get; }
    }
}
