/*
 * Extension methods that walk the links between storage entities (folders, diagrams, lanes, shapes
 * and items) and answer a few storage lookups. GetRelatedEntities and
 * GetRelatedEntitiesAsDictionary expand a start entity level by level, up to four levels, for each
 * relation flag requested. GetRelations tests one given pair of entities and reports how they are
 * linked, looking at most two steps away for predecessor and successor links. All walks use the
 * entities' own navigation calls, such as source and target items or shapes, linked diagrams and
 * items, parent folders and lanes, and keep no state between calls. GetShapesOfEntity, the
 * filtered GetSourceItems overload, GetStorageDataType and GetStorageRegion are independent
 * helpers built on the same storage interfaces.
 */
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    public static partial class StorageUtility
    {
        #region Methods (extensions)

        /// <summary>
        /// Gets the entities related to the specified IEntity instance according to the specified relation types 
        /// and relation depth.
        /// </summary>
        /// <param name="entity">The IEntity instance whose related entities are collected.</param>
        /// <param name="relationTypes">The RelationTypes value specifying the relation types of the related entities 
        /// the result contains.</param>
        /// <param name="relationDepth">The depth of the relationships the result contains for each queried relation 
        /// type.</param>
        /// <param name="excludesItemsWithoutShapes">Specifies whether the result excludes the related items of the 
        /// specified IEntity instance which are not linked to any diagrams.</param>
        /// <returns>
        /// Returns a List of IEntity instances containing the related entities.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the entity is null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown if the specified relationDepth is out of 
        /// range.</exception>
        /// <seealso cref="IEntity" />
        /// <seealso cref="RelationTypes" />
        public static List<IEntity> GetRelatedEntities(this IEntity entity, RelationTypes relationTypes, int relationDepth, bool excludesItemsWithoutShapes = false)
        {
            // A null start entity is rejected before any flag is looked at, so an empty
            // relationTypes value still throws for null.
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            // Depth counts hops from the start entity and must be 1 to 4. Only entities exactly
            // relationDepth hops away are returned, not the nearer levels, so depth 2 gives
            // sources of sources but not the direct sources.
            if (relationDepth < 1 || relationDepth > 4)
            {
                throw new ArgumentOutOfRangeException("relationDepth");
            }

            // Every requested relation type appends to this one list, in the order of the sections
            // below: predecessors, successors, superiors, inferiors, containers, contents. Nothing
            // removes duplicates, so an entity reached along two paths, or under two relation
            // types, appears more than once.
            var result = new List<IEntity>();

            // Predecessors
            if ((relationTypes & RelationTypes.Predecessor) == RelationTypes.Predecessor)
            {
                // Items follow source items and shapes follow source shapes. For any other entity
                // type the Predecessor flag adds nothing.
                if (entity is IItem)
                {
                    var item = entity as IItem;
                    // rDepth holds one list per level. Index 0 holds the direct sources, and index
                    // i holds the sources of every entry at index i - 1. Example with
                    // relationDepth 2: if A's sources are B and C and both have D as a source,
                    // level 1 holds D twice and D is added twice.
                    var rDepth = new Dictionary<int, List<IItem>>();
                    for (int i = 0; i < relationDepth; i++)
                    {
                        rDepth[i] = new List<IItem>();
                        if (i == 0)
                        {
                            // When excludesItemsWithoutShapes is set, an item with no shapes is
                            // dropped at the level where it is found, so the walk does not
                            // continue through it to its own sources either.
                            rDepth[i].AddRange(item.GetSourceItems().Where(src => !excludesItemsWithoutShapes || src.GetShapes().IsNotEmpty()));
                        }
                        else
                        {
                            // Each level is built only from the previous one, so once a level is
                            // empty every later level, and this section's part of the result, is
                            // empty too.
                            foreach (IItem shape in rDepth[i - 1])
                            {
                                rDepth[i].AddRange(shape.GetSourceItems().Where(src => !excludesItemsWithoutShapes || src.GetShapes().IsNotEmpty()));
                            }
                        }
                    }
                    // Only the last level reaches the result. The same shape test is applied again
                    // here to entries that passed it when their level was built.
                    rDepth[relationDepth - 1].ForEach(final =>
                                                          {
                                                              if (!excludesItemsWithoutShapes || final.GetShapes().IsNotEmpty())
                                                              {
                                                                  result.Add(final);
                                                              }
                                                          });
                }
                else if (entity is IShape)
                {
                    var shape = entity as IShape;
                    // Shapes are walked without any shape test, because excludesItemsWithoutShapes
                    // only applies to items.
                    var rDepth = new Dictionary<int, List<IShape>>();
                    for (int i = 0; i < relationDepth; i++)
                    {
                        rDepth[i] = new List<IShape>();
                        if (i == 0)
                        {
                            rDepth[i].AddRange(shape.GetSourceShapes());
                        }
                        else
                        {
                            foreach (IShape s in rDepth[i - 1])
                            {
                                rDepth[i].AddRange(s.GetSourceShapes());
                            }
                        }
                    }
                    // As with items, only the deepest level of shapes is added, with no duplicate
                    // removal.
                    rDepth[relationDepth - 1].ForEach(final => result.Add(final));
                }
            }

            // Successors
            if ((relationTypes & RelationTypes.Successor) == RelationTypes.Successor)
            {
                // Mirror of the predecessor walk, following target items or target shapes instead
                // of sources, with the same level layout and the same item filter.
                if (entity is IItem)
                {
                    var item = entity as IItem;
                    var rDepth = new Dictionary<int, List<IItem>>();
                    for (int i = 0; i < relationDepth; i++)
                    {
                        rDepth[i] = new List<IItem>();
                        if (i == 0)
                        {
                            // With excludesItemsWithoutShapes set, a target item without shapes is
                            // dropped here and is never expanded further.
                            rDepth[i].AddRange(item.GetTargetItems().Where(tgt => !excludesItemsWithoutShapes || tgt.GetShapes().IsNotEmpty()));
                        }
                        else
                        {
                            foreach (IItem shape in rDepth[i - 1])
                            {
                                rDepth[i].AddRange(shape.GetTargetItems().Where(tgt => !excludesItemsWithoutShapes || tgt.GetShapes().IsNotEmpty()));
                            }
                        }
                    }
                    rDepth[relationDepth - 1].ForEach(final =>
                    {
                        if (!excludesItemsWithoutShapes || final.GetShapes().IsNotEmpty())
                        {
                            result.Add(final);
                        }
                    });
                }
                else if (entity is IShape)
                {
                    var shape = entity as IShape;
                    var rDepth = new Dictionary<int, List<IShape>>();
                    for (int i = 0; i < relationDepth; i++)
                    {
                        rDepth[i] = new List<IShape>();
                        if (i == 0)
                        {
                            // Level 0 of the shape walk holds the direct target shapes of the
                            // start shape.
                            rDepth[i].AddRange(shape.GetTargetShapes());
                        }
                        else
                        {
                            foreach (IShape s in rDepth[i - 1])
                            {
                                rDepth[i].AddRange(s.GetTargetShapes());
                            }
                        }
                    }
                    rDepth[relationDepth - 1].ForEach(final => result.Add(final));
                }
            }

            // Superiors
            if ((relationTypes & RelationTypes.Superior) == RelationTypes.Superior)
            {
                // Only a diagram has superiors. Level 0 holds the items linked to the diagram.
                // Each further level takes every shape of those items, the diagram that shape sits
                // on, and that diagram's linked items.
                if (entity is IDiagram)
                {
                    var diagram = entity as IDiagram;
                    var rDepth = new Dictionary<int, List<IItem>>();
                    for (int i = 0; i < relationDepth; i++)
                    {
                        rDepth[i] = new List<IItem>();
                        if (i == 0)
                        {
                            rDepth[i].AddRange(diagram.GetLinkedItems());
                        }
                        else
                        {
                            foreach (IItem item in rDepth[i - 1])
                            {
                                foreach (IShape shape in item.GetShapes())
                                {
                                    // Shapes without a diagram are skipped, so an item whose
                                    // shapes are all off any diagram ends its chain at that level.
                                    if (shape.Diagram != null)
                                    {
                                        rDepth[i].AddRange(shape.Diagram.GetLinkedItems());
                                    }
                                }
                            }
                        }
                    }
                    rDepth[relationDepth - 1].ForEach(final => result.Add(final));
                }
            }

            // Inferiors
            if ((relationTypes & RelationTypes.Inferior) == RelationTypes.Inferior)
            {
                // A shape is replaced by its item before the walk, so a shape and its item give
                // the same inferiors. Any entity that is neither item nor shape leaves itemEntity
                // null and adds nothing.
                var itemEntity = entity as IItem;
                if (entity is IShape)
                {
                    itemEntity = (entity as IShape).Item;
                }

                if (itemEntity != null)
                {
                    // Level 0 holds the diagrams linked to the item. Each next level goes through
                    // every shape on those diagrams to the shape's item and adds that item's
                    // linked diagrams.
                    var rDepth = new Dictionary<int, List<IDiagram>>();
                    for (int i = 0; i < relationDepth; i++)
                    {
                        rDepth[i] = new List<IDiagram>();
                        if (i == 0)
                        {
                            rDepth[i].AddRange(itemEntity.GetLinkedDiagrams());
                        }
                        else
                        {
                            foreach (var diagram in rDepth[i - 1])
                            {
                                foreach (var shape in diagram.GetShapes())
                                {
                                    var item = shape.Item;
                                    // Shapes with no item are skipped, so they contribute no
                                    // diagrams to the next level.
                                    if (item != null)
                                    {
                                        rDepth[i].AddRange(item.GetLinkedDiagrams());
                                    }
                                }
                            }
                        }
                    }
                    rDepth[relationDepth - 1].ForEach(final => result.Add(final));
                }
            }

            // Containers
            if ((relationTypes & RelationTypes.Container) == RelationTypes.Container)
            {
                // Folders, diagrams and items ask GetParentFolders for the chain starting at their
                // Parent. The entry at index relationDepth - 1 is added only when it is not null,
                // so a chain with nothing at that depth adds nothing.
                if (entity is IFolder)
                {
                    var folder = entity as IFolder;
                    // The Parent passed here is the first step of the chain, so index 0
                    // corresponds to depth 1.
                    var rDepth = GetParentFolders(folder.Parent, relationDepth);

                    if (rDepth[relationDepth - 1] != null)
                    {
                        result.Add(rDepth[relationDepth - 1]);
                    }
                }
                else if (entity is IDiagram)
                {
                    var diagram = entity as IDiagram;
                    var rDepth = GetParentFolders(diagram.Parent, relationDepth);

                    if (rDepth[relationDepth - 1] != null)
                    {
                        result.Add(rDepth[relationDepth - 1]);
                    }
                }
                else if (entity is IItem)
                {
                    var item = entity as IItem;
                    var rDepth = GetParentFolders(item.Parent, relationDepth);

                    if (rDepth[relationDepth - 1] != null)
                    {
                        result.Add(rDepth[relationDepth - 1]);
                    }
                }
                else if (entity is ILane)
                {
                    var lane = entity as ILane;

                    // A lane's only container is its diagram, so only depth 1 yields anything.
                    if (relationDepth == 1 && lane.Diagram != null)
                    {
                        result.Add(lane.Diagram);
                    }
                }
                else if (entity is IShape)
                {
                    var shape = entity as IShape;

                    // At depth 1 a shape's containers are its diagram plus every lane of that
                    // diagram for which ContainsShape reports the shape. Deeper levels return
                    // nothing.
                    if (relationDepth == 1 && shape.Diagram != null)
                    {
                        result.Add(shape.Diagram);
                        // Several lanes can be added if ContainsShape reports the shape in more
                        // than one of them.
                        foreach (ILane lane in shape.Diagram.GetLanes())
                        {
                            if (ContainsShape(lane, shape))
                            {
                                result.Add(lane);
                            }
                        }
                    }
                }
            }

            // Contents
            if ((relationTypes & RelationTypes.Content) == RelationTypes.Content)
            {
                // The content of a folder is the diagrams, folders and items directly under the
                // folders lying relationDepth - 1 levels below it.
                if (entity is IFolder)
                {
                    var entityFolder = entity as IFolder;
                    // The entry at key -1 seeds the walk with the folder itself, so level i can
                    // always be built from level i - 1, even when i is 0. For relationDepth 1 the
                    // loop does not run and index relationDepth - 2 is -1, so the folder's own
                    // children are returned. For relationDepth 3, levels 0 and 1 hold child and
                    // grandchild folders, and the children of the grandchildren are returned.
                    var rDepth = new Dictionary<int, List<IFolder>>() { { -1, new List<IFolder>() { entityFolder } } };
                    for (int i = 0; i < relationDepth - 1; i++)
                    {
                        rDepth[i] = new List<IFolder>();
                        foreach (IFolder folder in rDepth[i - 1])
                        {
                            rDepth[i].AddRange(folder.GetChildFolders());
                        }
                    }
                    // Children are appended per folder as diagrams, then folders, then items, so
                    // result order follows folder order and, within each folder, this type order.
                    foreach (var folder in rDepth[relationDepth - 2])
                    {
                        foreach (var c in folder.GetChildDiagrams())
                        {
                            result.Add(c);
                        }
                        foreach (var c in folder.GetChildFolders())
                        {
                            result.Add(c);
                        }
                        foreach (var c in folder.GetChildItems())
                        {
                            result.Add(c);
                        }
                    }
                }
                else if (entity is IDiagram)
                {
                    var diagram = entity as IDiagram;

                    // A diagram's contents are its lanes followed by its shapes, and only for
                    // depth 1. Deeper depths return nothing for a diagram.
                    if (relationDepth == 1)
                    {
                        foreach (ILane lane in diagram.GetLanes())
                        {
                            result.Add(lane);
                        }
                        foreach (IShape shape in diagram.GetShapes())
                        {
                            result.Add(shape);
                        }
                    }
                }
                else if (entity is ILane)
                {
                    var lane = entity as ILane;

                    // A lane's contents are the shapes of its diagram that ContainsShape places in
                    // it. A lane without a diagram, or any depth above 1, adds nothing.
                    if (relationDepth == 1 && lane.Diagram != null)
                    {
                        foreach (IShape shape in lane.Diagram.GetShapes())
                        {
                            if (ContainsShape(lane, shape))
                            {
                                result.Add(shape);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the predecessors and successors of the specified IEntity instance according to the specified 
        /// relation types and relation depth, keyed by their origin keys.
        /// </summary>
        /// <param name="entity">The IEntity instance whose related entities are collected.</param>
        /// <param name="relationTypes">The RelationTypes value specifying the relation types of the related entities 
        /// the result contains.</param>
        /// <param name="relationDepth">The depth of the relationships the result contains for each queried relation 
        /// type.</param>
        /// <param name="excludesItemsWithoutShapes">Specifies whether the result excludes the related items of the 
        /// specified IEntity instance which are not linked to any diagrams.</param>
        /// <returns>
        /// Returns a Dictionary of IEntity instances (OriginKey, IEntity) containing the related entities.
        /// </returns>
        /// <exception cref="System.ArgumentNullException">Thrown if the entity is null.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown if the specified relationDepth is out of 
        /// range.</exception>
        /// <seealso cref="IEntity" />
        /// <seealso cref="RelationTypes" />
        public static Dictionary<string, IEntity> GetRelatedEntitiesAsDictionary(this IEntity entity, RelationTypes relationTypes, int relationDepth, bool excludesItemsWithoutShapes)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            if (relationDepth < 1 || relationDepth > 4)
            {
                throw new ArgumentOutOfRangeException("relationDepth");
            }

            // Only the Predecessor and Successor flags are handled here, and all other flags are
            // ignored. Keys are OriginKeys, so each entity appears at most once and the first one
            // added under a key is kept. Because predecessors are gathered first, an entity that
            // is both predecessor and successor is kept from the predecessor walk.
            var returner = new Dictionary<string, IEntity>();

            // Predecessors
            if ((relationTypes & RelationTypes.Predecessor) == RelationTypes.Predecessor)
            {
                if (entity is IItem)
                {
                    var item = entity as IItem;
                    // Each level is a dictionary keyed by OriginKey, which removes duplicates
                    // inside one level. The same entity can still appear on several levels, but
                    // only the last level is read.
                    var rDepth = new Dictionary<int, Dictionary<string, IItem>>();
                    for (int i = 0; i < relationDepth; i++)
                    {
                        rDepth[i] = new Dictionary<string, IItem>();
                        if (i == 0)
                        {
                            foreach (IItem sourceItem in item.GetSourceItems().Where(src => !excludesItemsWithoutShapes || src.GetShapes().IsNotEmpty()))
                            {
                                // EnsureOriginKey runs on the entity inside this check before
                                // OriginKey is read for the Add, so the check and the Add both use
                                // the key as it stands after that call.
                                if (!rDepth[i].ContainsKey(sourceItem.EnsureOriginKey().OriginKey))
                                {
                                    rDepth[i].Add(sourceItem.OriginKey, sourceItem);
                                }

                            }
                        }
                        else
                        {
                            // Each entry of the previous level is expanded through its source
                            // items, with the same shape filter as level 0.
                            foreach (KeyValuePair<string, IItem> sourceItem in rDepth[i - 1])
                            {
                                foreach (IItem subItem in sourceItem.Value.GetSourceItems().Where(src => !excludesItemsWithoutShapes || src.GetShapes().IsNotEmpty()))
                                {
                                    if (!rDepth[i].ContainsKey(subItem.EnsureOriginKey().OriginKey))
                                    {
                                        rDepth[i].Add(subItem.OriginKey, subItem);
                                    }
                                }
                            }
                        }
                    }

                    // Entries of the deepest level go through the shape test once more and are
                    // merged into returner. Keys already present are left untouched.
                    foreach (KeyValuePair<string, IItem> final in rDepth[relationDepth - 1])
                    {
                        
                        if (!excludesItemsWithoutShapes || final.Value.GetShapes().IsNotEmpty())
                            
                        {
                            if (!returner.ContainsKey(final.Key))
                            {
                                returner.Add(final.Key, final.Value);
                            }
                        }
                    }
                }
                else if (entity is IShape)
                {
                    var shape = entity as IShape;
                    // Shape levels use the same keyed layout as items but apply no shape test,
                    // since the flag only concerns items.
                    var rDepth = new Dictionary<int, Dictionary<string, IShape>>();
                    for (int i = 0; i < relationDepth; i++)
                    {
                        rDepth[i] = new Dictionary<string, IShape>();
                        if (i == 0)
                        {
                            foreach (IShape sourceShape in shape.GetSourceShapes())
                            {
                                if (!rDepth[i].ContainsKey(sourceShape.EnsureOriginKey().OriginKey))
                                {
                                    rDepth[i].Add(sourceShape.OriginKey, sourceShape);
                                }
                            }
                        }
                        else
                        {
                            foreach (KeyValuePair<string, IShape> sourceShape in rDepth[i - 1])
                            {
                                foreach (IShape subShape in sourceShape.Value.GetSourceShapes())
                                {
                                    if (!rDepth[i].ContainsKey(subShape.EnsureOriginKey().OriginKey))
                                    {
                                        rDepth[i].Add(subShape.OriginKey, subShape);
                                    }
                                }
                            }
                        }
                    }
                    // Deepest-level shapes are merged without replacing keys already in returner.
                    foreach (KeyValuePair<string, IShape> final in rDepth[relationDepth - 1])
                    {
                        if (!returner.ContainsKey(final.Key))
                        {
                            returner.Add(final.Key, final.Value);
                        }
                    }
                }
            }

            // Successors
            if ((relationTypes & RelationTypes.Successor) == RelationTypes.Successor)
            {
                if (entity is IItem)
                {
                    var item = entity as IItem;
                    var rDepth = new Dictionary<int, Dictionary<string, IItem>>();
                    for (int i = 0; i < relationDepth; i++)
                    {
                        rDepth[i] = new Dictionary<string, IItem>();
                        if (i == 0)
                        {
                            foreach (IItem targetItem in item.GetTargetItems().Where(tgt => !excludesItemsWithoutShapes || tgt.GetShapes().IsNotEmpty()))
                            {
                                if (!rDepth[i].ContainsKey(targetItem.EnsureOriginKey().OriginKey))
                                {
                                    // The indexer assignment is used here instead of Add. Because
                                    // the key was just checked as absent, it has the same effect.
                                    rDepth[i][targetItem.OriginKey] = targetItem;
                                }

                            }
                        }
                        else
                        {
                            // Iterating Values here visits the same entries as iterating the
                            // key/value pairs in the predecessor walk.
                            foreach (IItem targetItem in rDepth[i - 1].Values)
                            {
                                foreach (IItem subItem in targetItem.GetTargetItems().Where(tgt => !excludesItemsWithoutShapes || tgt.GetShapes().IsNotEmpty()))
                                {
                                    if (!rDepth[i].ContainsKey(subItem.EnsureOriginKey().OriginKey))
                                    {
                                        rDepth[i][subItem.OriginKey] = subItem;
                                    }
                                }
                            }
                        }
                    }
                    // Successor items are merged after all predecessors, so a key present from the
                    // predecessor walk keeps its earlier entity.
                    foreach (KeyValuePair<string, IItem> final in rDepth[relationDepth - 1])
                    {
                        
                        if (!excludesItemsWithoutShapes || final.Value.GetShapes().IsNotEmpty())
                            
                        {
                            if (!returner.ContainsKey(final.Key))
                            {
                                returner[final.Key] = final.Value;
                            }
                        }
                    }
                }
                else if (entity is IShape)
                {
                    var shape = entity as IShape;
                    var rDepth = new Dictionary<int, Dictionary<string, IShape>>();
                    for (int i = 0; i < relationDepth; i++)
                    {
                        rDepth[i] = new Dictionary<string, IShape>();
                        if (i == 0)
                        {
                            // Level 0 of the successor shape walk holds the start shape's direct
                            // target shapes, keyed by their ensured origin keys.
                            foreach (IShape targetShape in shape.GetTargetShapes())
                            {
                                if (!rDepth[i].ContainsKey(targetShape.EnsureOriginKey().OriginKey))
                                {
                                    rDepth[i].Add(targetShape.OriginKey, targetShape);
                                }
                            }
                        }
                        else
                        {
                            foreach (IShape targetShape in rDepth[i - 1].Values)
                            {
                                foreach (IShape subShape in targetShape.GetTargetShapes())
                                {
                                    if (!rDepth[i].ContainsKey(subShape.EnsureOriginKey().OriginKey))
                                    {
                                        rDepth[i].Add(subShape.OriginKey, subShape);
                                    }
                                }
                            }
                        }
                    }
                    foreach (KeyValuePair<string, IShape> final in rDepth[relationDepth - 1])
                    {
                        if (!returner.ContainsKey(final.Key))
                        {
                            returner.Add(final.Key, final.Value);
                        }
                    }
                }
            }

            return returner;
        }

        /// <summary>
        /// Returns the relations between the two specified entities that match the specified filter predicate.
        /// </summary>
        /// <param name="entity1">The base entity.</param>
        /// <param name="entity2">The related entity.</param>
        /// <param name="filter">The Predicate used to filter specific Relations.</param>
        /// <returns>A List containing the relations between the two entities.</returns>
        public static List<Relation> GetRelations(IEntity entity1, IEntity entity2, Predicate<Relation> filter)
        {
            // Dispatch goes first on entity1's type, then on entity2's. The checks run in the
            // order Folder, Diagram, Shape, Lane, Item, so an entity matching several interfaces
            // is handled by the first match. Pairs with an empty branch, and combinations not
            // listed, give an empty list.
            List<Relation> result = new List<Relation>();

            #region Folder

            if (entity1 is IFolder)
            {
                var folder1 = entity1 as IFolder;

                if (entity2 is IFolder)
                {
                    var folder2 = entity2 as IFolder;
                    IEntity[] folders;

                    // Content is reported when ContainsFolder succeeds with folder1 as the outer
                    // folder. The reverse test runs only if that fails, so a folder pair yields at
                    // most one relation. The folders array filled by ContainsFolder is stored in
                    // the Relation.
                    if (ContainsFolder(folder1, folder2, out folders))
                    {
                        result.Add(new Relation(entity1, entity2, folders, RelationTypes.Content));
                    }
                    else if (ContainsFolder(folder2, folder1, out folders, true))
                    {
                        result.Add(new Relation(entity1, entity2, folders, RelationTypes.Container));
                    }
                }
                else if (entity2 is IDiagram)
                {
                    var diagram2 = entity2 as IDiagram;
                    IEntity[] folders;

                    // A diagram counts as content of folder1 when ContainsFolder succeeds for the
                    // diagram's parent folder, with the flags shown.
                    if (ContainsFolder(folder1, diagram2.Parent, out folders, false, false, true))
                    {
                        result.Add(new Relation(entity1, entity2, folders, RelationTypes.Content));
                    }
                }
                else if (entity2 is ILane)
                {
                }
                else if (entity2 is IShape)
                {
                }
                else if (entity2 is IItem)
                {
                    var item2 = entity2 as IItem;
                    IEntity[] folders;

                    // Items are tested like diagrams, through their parent folder.
                    if (ContainsFolder(folder1, item2.Parent, out folders, false, false, true))
                    {
                        result.Add(new Relation(entity1, entity2, folders, RelationTypes.Content));
                    }
                }
            }

            #endregion Folder

            #region Diagram

            else if (entity1 is IDiagram)
            {
                var diagram1 = entity1 as IDiagram;

                if (entity2 is IFolder)
                {
                    var folder2 = entity2 as IFolder;
                    IEntity[] folders;

                    // This is the diagram-side view of the folder test, with folder2 as the
                    // candidate outer folder for the diagram's parent, reported as Container.
                    if (ContainsFolder(folder2, diagram1.Parent, out folders, true, false, true))
                    {
                        result.Add(new Relation(entity1, entity2, folders, RelationTypes.Container));
                    }
                }
                else if (entity2 is IDiagram)
                {
                }
                else if (entity2 is IShape)
                {
                    var shape2 = entity2 as IShape;
                    // Shape and lane membership is decided only by keys: the diagram's PrimaryKey
                    // must compare equal to the other entity's DiagramKey. No path is attached.
                    if (diagram1.PrimaryKey.CompareTo(shape2.DiagramKey) == 0)
                    {
                        result.Add(new Relation(entity1, entity2, null, RelationTypes.Content));
                    }
                }
                else if (entity2 is ILane)
                {
                    var lane2 = entity2 as ILane;
                    if (diagram1.PrimaryKey.CompareTo(lane2.DiagramKey) == 0)
                    {
                        result.Add(new Relation(entity1, entity2, null, RelationTypes.Content));
                    }
                }
                else if (entity2 is IItem)
                {
                    var item2 = entity2 as IItem;
                    // The item is a superior when it is among the diagram's linked items, matched
                    // by PrimaryKey. The break keeps this to one relation even if the item were
                    // listed twice.
                    var superiors = diagram1.GetLinkedItems();
                    foreach (var sup in superiors)
                    {
                        if (sup.PrimaryKey.CompareTo(item2.PrimaryKey) == 0)
                        {
                            result.Add(new Relation(entity1, entity2, null, RelationTypes.Superior));
                            break;
                        }
                    }
                }
            }

            #endregion Diagram

            #region Shape

            else if (entity1 is IShape)
            {
                var shape1 = entity1 as IShape;

                if (entity2 is IFolder)
                {
                }
                else if (entity2 is IDiagram)
                {
                    var diagram2 = entity2 as IDiagram;
                    // The null check on DiagramKey comes first, because calling CompareTo on a
                    // null key would throw.
                    if (shape1.DiagramKey != null && shape1.DiagramKey.CompareTo(diagram2.PrimaryKey) == 0)
                    {
                        result.Add(new Relation(entity1, entity2, null, RelationTypes.Container));
                    }
                }
                else if (entity2 is IShape)
                {
                    var shape2 = entity2 as IShape;
                    // Predecessor and successor links between shapes are only searched when both
                    // shapes have the same diagram key. Shapes on different diagrams get no
                    // relation here.
                    if (shape1.DiagramKey != null && shape1.DiagramKey.CompareTo(shape2.DiagramKey) == 0)
                    {
                        #region Predecessor

                        // shapes collects shape1's direct sources as candidates for a two-step
                        // path. If shape2 is itself a direct source, a path-free Predecessor is
                        // added and the candidates are cleared, so no two-step path is reported.
                        // Otherwise every direct source becomes a candidate.
                        var shapes = new List<IShape>();
                        foreach (var source in shape1.GetSourceShapes())
                        {
                            if (source.PrimaryKey.CompareTo(shape2.PrimaryKey) == 0)
                            {
                                result.Add(new Relation(entity1, entity2, null, RelationTypes.Predecessor));
                                shapes.Clear();
                                break;
                            }
                            else
                            {
                                shapes.Add(source);
                            }
                        }
                        // Each candidate that has shape2 among its own sources adds one
                        // Predecessor relation whose path is that candidate. Example: if shape1's
                        // sources are B and C and both have shape2 as a source, two relations are
                        // added, with paths [B] and [C].
                        foreach (var shape in shapes)
                        {
                            foreach (var source in shape.GetSourceShapes())
                            {
                                if (source.PrimaryKey.CompareTo(shape2.PrimaryKey) == 0)
                                {
                                    result.Add(new Relation(entity1, entity2, new IEntity[] { shape }, RelationTypes.Predecessor));
                                    // The break stops scanning this candidate's sources after the
                                    // first match, so each candidate adds at most one relation.
                                    break;
                                }
                            }
                        }

                        #endregion Predecessor

                        #region Successor

                        // Same two-step search over target shapes. A direct match adds a path-free
                        // Successor and suppresses the indirect search.
                        var targets = new List<IShape>();
                        foreach (var target in shape1.GetTargetShapes())
                        {
                            if (target.PrimaryKey.CompareTo(shape2.PrimaryKey) == 0)
                            {
                                result.Add(new Relation(entity1, entity2, null, RelationTypes.Successor));
                                targets.Clear();
                                break;
                            }
                            else
                            {
                                targets.Add(target);
                            }
                        }
                        foreach (var target in targets)
                        {
                            foreach (var targetSucc in target.GetTargetShapes())
                            {
                                if (targetSucc.PrimaryKey.CompareTo(shape2.PrimaryKey) == 0)
                                {
                                    // The path holds only the intermediate target, not shape1 or
                                    // shape2.
                                    result.Add(new Relation(entity1, entity2, new IEntity[] { target }, RelationTypes.Successor));
                                    break;
                                }
                            }
                        }

                        #endregion Successor
                    }
                }
                else if (entity2 is ILane)
                {
                    var lane2 = entity2 as ILane;
                    // A lane can contain a shape only on the same diagram. ContainsShape then
                    // decides whether the lane actually holds it.
                    if (shape1.DiagramKey != null && shape1.DiagramKey.CompareTo(lane2.DiagramKey) == 0)
                    {
                        if (ContainsShape(lane2, shape1))
                        {
                            result.Add(new Relation(entity1, entity2, null, RelationTypes.Container));
                        }
                    }
                }
                else if (entity2 is IItem)
                {
                }
            }

            #endregion Shape

            #region Lane

            else if (entity1 is ILane)
            {
                var lane1 = entity1 as ILane;

                if (entity2 is IFolder)
                {
                }
                else if (entity2 is IDiagram)
                {
                    var diagram2 = entity2 as IDiagram;
                    if (lane1.DiagramKey != null && lane1.DiagramKey.CompareTo(diagram2.PrimaryKey) == 0)
                    {
                        result.Add(new Relation(entity1, entity2, null, RelationTypes.Container));
                    }
                }
                else if (entity2 is IShape)
                {
                    var shape2 = entity2 as IShape;
                    // This is the lane-side view of the shape-in-lane test, reported as Content
                    // rather than Container.
                    if (lane1.DiagramKey != null && lane1.DiagramKey.CompareTo(shape2.DiagramKey) == 0)
                    {
                        if (ContainsShape(lane1, shape2))
                        {
                            result.Add(new Relation(entity1, entity2, null, RelationTypes.Content));
                        }
                    }
                }
                else if (entity2 is ILane)
                {
                }
                else if (entity2 is IItem)
                {
                }
            }

            #endregion Lane

            #region Item

            else if (entity1 is IItem)
            {
                var item1 = entity1 as IItem;

                if (entity2 is IFolder)
                {
                    var folder2 = entity2 as IFolder;
                    IEntity[] folders;

                    // An item's container folder is found by testing folder2 against the item's
                    // parent folder, as for diagrams.
                    if (ContainsFolder(folder2, item1.Parent, out folders, true, false, true))
                    {
                        result.Add(new Relation(entity1, entity2, folders, RelationTypes.Container));
                    }
                }
                else if (entity2 is IDiagram)
                {
                    var diagram2 = entity2 as IDiagram;
                    // The diagram is an inferior of the item when it appears among the item's
                    // linked diagrams. The break limits this to one relation.
                    foreach (var diagram in item1.GetLinkedDiagrams())
                    {
                        if (diagram.PrimaryKey.CompareTo(diagram2.PrimaryKey) == 0)
                        {
                            result.Add(new Relation(entity1, entity2, null, RelationTypes.Inferior));
                            break;
                        }
                    }
                }
                else if (entity2 is IShape)
                {
                }
                else if (entity2 is ILane)
                {
                }
                else if (entity2 is IItem)
                {
                    var item2 = entity2 as IItem;

                    #region Predecessor

                    // Same direct-then-two-step search as for shapes, but through source items.
                    // Items carry no diagram-key precondition.
                    var items = new List<IItem>();
                    foreach (var source in item1.GetSourceItems())
                    {
                        if (source.PrimaryKey.CompareTo(item2.PrimaryKey) == 0)
                        {
                            result.Add(new Relation(entity1, entity2, null, RelationTypes.Predecessor));
                            items.Clear();
                            break;
                        }
                        else
                        {
                            items.Add(source);
                        }
                    }
                    foreach (var item in items)
                    {
                        foreach (var source in item.GetSourceItems())
                        {
                            if (source.PrimaryKey.CompareTo(item2.PrimaryKey) == 0)
                            {
                                result.Add(new Relation(entity1, entity2, new IEntity[] { item }, RelationTypes.Predecessor));
                                break;
                            }
                        }
                    }

                    #endregion Predecessor

                    #region Successor

                    // The successor search mirrors the predecessor one. Both can add relations for
                    // the same pair, for example when item2 is both a source and a target of
                    // item1.
                    var targets = new List<IItem>();
                    foreach (var target in item1.GetTargetItems())
                    {
                        if (target.PrimaryKey.CompareTo(item2.PrimaryKey) == 0)
                        {
                            result.Add(new Relation(entity1, entity2, null, RelationTypes.Successor));
                            targets.Clear();
                            break;
                        }
                        else
                        {
                            targets.Add(target);
                        }
                    }
                    foreach (var target in targets)
                    {
                        foreach (var targetSucc in target.GetTargetItems())
                        {
                            if (targetSucc.PrimaryKey.CompareTo(item2.PrimaryKey) == 0)
                            {
                                result.Add(new Relation(entity1, entity2, new IEntity[] { target }, RelationTypes.Successor));
                                break;
                            }
                        }
                    }

                    #endregion Successor
                }
            }

            #endregion Item

            // The filter runs only after all relations are built. A null filter keeps them all.
            if (filter != null)
            {
                // Walking backwards lets RemoveAt run without shifting the entries still to be
                // tested.
                for (var i = result.Count; i > 0; i--)
                {
                    if (!filter(result[i - 1]))
                    {
                        result.RemoveAt(i - 1);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the shapes that stand for an entity. For a diagram, these are the shapes of its
        /// linked items that sit on this diagram. For an item, they are its shapes that have a
        /// diagram key. For a shape, it is the shape itself through YieldThis. For anything else
        /// the sequence is empty. The checks run diagram, then item, then shape, and the LINQ
        /// queries only call into storage when the sequence is enumerated.
        /// </summary>
        public static IEnumerable<IShape> GetShapesOfEntity(this IEntity entity)
        {
            var diagram = entity as IDiagram;
            if (diagram != null)
            {
                return diagram.GetLinkedItems().SelectMany(i => i.GetShapes().Where(ctd => ctd.DiagramKey.Equals(diagram.PrimaryKey) == true));
            }

            var item = entity as IItem;
            if (item != null)
            {
                return item.GetShapes().Where(ctd => ctd.DiagramKey != null);
            }

            var shape = entity as IShape;
            if (shape != null)
            {
                return YieldThis(shape);
            }

            return Enumerable.Empty<IShape>();
        }

        /// <summary>
        /// Filters an item's source items by item type. A null item raises ParameterException. An
        /// empty itemTypes falls back to the unfiltered GetSourceItems. Otherwise the types are
        /// copied into an array for the array-based overload.
        /// </summary>
        public static IEnumerable<IItem> GetSourceItems(this IItem item, IEnumerable<string> itemTypes)
        {
            if (item == null)
            {
                throw new ParameterException("item", "GetSourceItems");
            }

            if (itemTypes.IsEmpty())
            {
                return item.GetSourceItems();
            }

            return item.GetSourceItems(itemTypes.ToArray());
        }

        /// <summary>
        /// Get the data data type for attribute type in the given storage snapshot.
        /// </summary>
        /// <param name="storage"> An IStorage instance storing the ApplicationLayerStorage instance from which
        /// the System.Type for the given attribute type is obtained.</param>
        /// <param name="attributeType">The specifier of the regarded attribute type.</param>
        /// <returns>
        /// Returns a System.Type instance identifying the data type of the attribute type with the
        /// given specifier, if it exists in the ApplicationLayerStorage stored in the given
        /// storage; otherwise, null.
        /// </returns>
        public static Type GetStorageDataType(this IStorage storage, string attributeType)
        {
            // The method is read from the application layer storage before the attribute kind is
            // known, so this lookup runs even for application attributes, which do not use it.
            var method = storage.GetFromApplicationLayerStorage((ApplicationLayerStorage als) => als.Context.Method);
            IAttributeType dataType = null;
            // Application attributes resolve straight to their System.Type. The null-conditional
            // returns null when no application attribute type is found for the specifier.
            if (StorageAttributes.IsApplicationAttribute(attributeType))
            {
                return StorageAttributes.GetApplicationAttributeType(attributeType)?.SystemType;
            }
            else if (StorageAttributes.IsDynamicAttribute(attributeType))
            {
                // A dynamic attribute is described by its item in storage, wrapped in a
                // DynamicAttributeType so it can answer the same value-type query as the method's
                // attribute types.
                var dynAttrItem = storage.GetDynamicAttributeItem(attributeType);
                dataType = new DynamicAttributeType(dynAttrItem);
            }
            else
            {
                // Any other specifier is looked up among the attribute types of the method read
                // above.
                dataType = method.GetAttributeType(attributeType);
            }

            // Both non-application paths end here, asking the resolved attribute type for its
            // value type.
            return dataType.GetAttributeValueType();
        }

        /// <summary>
        /// Gets the storage legacy region.
        /// </summary>
        /// <param name="storage">The storage.</param>
        /// <returns>The region stored in the region setting, or the default region.</returns>
        public static RegionInfo GetStorageRegion(this IStorage storage)
        {
            RegionInfo region = null;
            // The region setting is an item loaded by a fixed origin key. Without that item the
            // default region from ExternalServices is returned.
            var settings = storage.LoadByOriginKey<IItem>(REGION_SETTING_ORIGINKEY);
            if (settings == null) { return ExternalServices.GetDefaultRegion(); }

            // The ATX_LOCALE_REGION attribute holds the name passed to RegionInfo. A missing or
            // empty value also falls back to the default region.
            var region_culture = settings.GetAttributeValue<string>("ATX_LOCALE_REGION", null);
            if (String.IsNullOrEmpty(region_culture)) { return ExternalServices.GetDefaultRegion(); }

            // RegionInfo throws ArgumentException for a name it does not recognise. The exception
            // is logged and the default region is used instead of letting it escape.
            // ArgumentNullException derives from ArgumentException, so C# requires it to be caught
            // first for both catch blocks to exist.
            try
            {
                region = new RegionInfo(region_culture);
            }
            catch (ArgumentNullException x1)
            {
                LoggingUtility.LogException(x1);
                region = null;
            }
            catch (ArgumentException x2)
            {
                LoggingUtility.LogException(x2);
                region = null;
            }

            // Every failed step ends with the same default region, so callers always get a
            // RegionInfo as long as ExternalServices provides one.
            if (region == null) { return ExternalServices.GetDefaultRegion(); }
            return region;
        }

        #endregion Methods (extensions)
    }
}
