/*
 * Entity operation that rewrites the origin keys in a configured relation attribute. Keys of
 * entities that are version entities under version management are replaced by their element
 * container's key. Other entities are kept as they are, and unresolvable keys are dropped. The
 * result is true only when the attribute type, the release behaviour and at least one stored key
 * are present, and the keys are then written back.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations;
public class RelatedEntitiesContextVersionToElementContainer : CustomEntityOperationBase {

    #region Fields

    /// <summary>
    ///     The context.
    /// </summary>
    private readonly IContext _context;

    /// <summary>
    ///     The relation attribute.
    /// </summary>
    private readonly string _relationAttribute;

    #endregion

    #region Constructors and Destructors

    /// <summary>
    ///     Initializes a new instance of the <see cref="RelatedEntitiesContextVersionToElementContainer" /> class.
    /// </summary>
    /// <param name="context">The new context.</param>
    /// <param name="settings">The settings.</param>
    public RelatedEntitiesContextVersionToElementContainer(IContext context, OperationSetting settings) {
        // The relation attribute comes from the "RelationAttribute" setting and stays null when
        // the setting is absent.
        _relationAttribute = settings.TryGetValue("RelationAttribute", out var setting) ? setting.Value : null;
        _context = context;
    }

    #endregion

    #region Public Methods and Operators

    /// <inheritdoc />
    public override bool Run(IEntity entity, ConverterOptions options) {
        if (entity == null) {
            return false;
        }

        var attributeType = _context.Method.GetAttributeType(_relationAttribute);
        if (attributeType == null) {
            return false;
        }

        var releaseCycleBehaviour = _context.Behaviours.ReleaseBehaviour;
        if (releaseCycleBehaviour == null) {
            return false;
        }

        // The culture follows the attribute type, so keys are read and written in the same
        // culture.
        var culture = attributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture();
        // Null keys are removed here; blank keys are skipped in the loop.
        var versionEntities = RelatedEntitiesContext.GetOriginKeys(entity, _relationAttribute, culture).ExcludeNullValues();
        if (versionEntities.IsEmpty()) {
            return false;
        }

        var elementContainers = new List<IEntity>();
        foreach (var originKey in versionEntities) {
            if (string.IsNullOrWhiteSpace(originKey)) {
                continue;
            }

            // Keys that no longer load are left out of elementContainers and so disappear from the
            // attribute when it is written back.
            var relatedEntity = _context.Storage.LoadByOriginKey<IEntity>(originKey);

            if (relatedEntity == null) {
                continue;
            }

            // Both checks must hold; other related entities keep their own key.
            if (releaseCycleBehaviour.IsUnderVersionManagement(relatedEntity) && releaseCycleBehaviour.IsVersionEntity(relatedEntity)) {
                elementContainers.Add(releaseCycleBehaviour.GetElementContainer(relatedEntity));
            } else {
                elementContainers.Add(relatedEntity);
            }
        }

        // Null containers are excluded. Two versions of one container put its key into the list
        // twice.
        RelatedEntitiesContext.SetOriginKeys(entity, _relationAttribute, elementContainers.ExcludeNullValues().Select(e => e.OriginKey), culture);
        // Returns true even when every key was dropped and an empty list was written.
        return true;
    }


    #endregion

}
