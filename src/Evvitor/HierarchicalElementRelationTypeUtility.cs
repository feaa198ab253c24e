/*
 * Picks the entity on the child or parent side of a hierarchical relation from the relation's
 * primary mapping type. The result is the element's container from the release behaviour, its
 * mapped item, its mapped diagram, or the first mapped entity whose type equals the relation's
 * child or parent primary type. The two connection mappings swap between the sides:
 * ContainerToItemConnection gives the item as child and the container as parent, and
 * ItemToContainerConnection does the reverse.
 */
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;

namespace Evvitor
{
  public static class HierarchicalElementRelationTypeUtility
  {
    public static IEntity GetMappedChildEntity(this HierarchicalElementRelationType relationType, ProxyBase proxy)
    {
      switch (relationType.PrimaryMapping.Type)
      {
        case RelationMappingType.ContainerToContainerConnection:
        case RelationMappingType.ContainerShape:
        case RelationMappingType.ItemToContainerConnection:
          return proxy.Context.Behaviours.ReleaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
        case RelationMappingType.Shape:
          // Same as the default branch: null when no mapped entity has the child primary type.
          return proxy.GetMappedEntities<IEntity>().FirstOrDefault(e => relationType.ChildPrimaryType == e.Type);
        case RelationMappingType.Item:
        case RelationMappingType.ContainerToItemConnection:
          return proxy.GetMappedItem();
        default:
          return proxy.GetMappedEntities<IEntity>().FirstOrDefault(e => relationType.ChildPrimaryType == e.Type);
      }
    }

    public static IEntity GetMappedParentEntity(this HierarchicalElementRelationType relationType, ProxyBase proxy)
    {
      switch (relationType.PrimaryMapping.Type)
      {
        case RelationMappingType.ContainerToContainerConnection:
        case RelationMappingType.ContainerToItemConnection:
          return proxy.Context.Behaviours.ReleaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
        case RelationMappingType.Item:
        case RelationMappingType.ItemToContainerConnection:
          return proxy.GetMappedItem();
        case RelationMappingType.Shape:
        case RelationMappingType.ContainerShape:
          // When the release behaviour finds no container, the mapped diagram is used instead.
          IEntity result = proxy.Context.Behaviours.ReleaseBehaviour.GetElementContainer(proxy.PrimaryEntity);
          return result ?? proxy.GetMappedDiagram();
        default:
          return proxy.GetMappedEntities<IEntity>().FirstOrDefault(e => relationType.ParentPrimaryType == e.Type);
      }
    }
  }
}
