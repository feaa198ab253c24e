/*
 * Maps a dialog entity back to the base entities it refers to. A read-only table links four keys
 * to lists of attribute names, and GetBaseEntitiesFromDialogEntity reads origin keys from one
 * attribute of the entity and loads each referenced entity from that entity's storage.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
  public static class LaneEditUtility
  {
    /// <summary>
    /// Only the dictionary is read-only; each value is an ordinary List that can still be changed
    /// through its reference.
    /// </summary>
    public static readonly ReadOnlyDictionary<string, List<string>> LaneEditMappings = new Dictionary<string, List<string>>()
    {
      {"ATX_MODIFIED_EXECUTESROLE", new List<string>()
        {
          "ExecutesRole",
          "Executes_ProcessStepToRole"
        }},
      {"ATX_MODIFIED_ORGANISATIONSLOCAL", new List<string>()
        {
          "OrganisationsLocal",
          "Organisations"
        }},
      {"ATX_MODIFIED_SYSTEMS", new List<string>()
        {
          "Systems"
        }},
      {"ATX_MODIFIED_PERSONAS", new List<string>()
        {
          "Personas"
        }}
    }.AsReadOnly();

    public static IEnumerable<IEntity> GetBaseEntitiesFromDialogEntity(IEntity entity, string baseAttribute)
    {
      // A null entity or empty attribute name yields an empty sequence rather than an error.
      if (entity == null)
        return Enumerable.Empty<IEntity>();

      if (string.IsNullOrEmpty(baseAttribute))
        return Enumerable.Empty<IEntity>();

      // The set drops duplicate entities, such as two origin keys loading equal entities; keys
      // that load nothing are skipped, and the set is returned with no defined order.
      var baseCollection = new HashSet<IEntity>();
      var originKeys = RelatedEntitiesContext.GetOriginKeys(entity, baseAttribute, CultureInfo.InvariantCulture);

      foreach (var originKey in originKeys)
      {
        var loadedEntity = StorageUtility.LoadByOriginKey<IEntity>(entity.Storage, originKey);

        if (loadedEntity != null)
          baseCollection.Add(loadedEntity);
      }

      return baseCollection;
    }
  }
}
