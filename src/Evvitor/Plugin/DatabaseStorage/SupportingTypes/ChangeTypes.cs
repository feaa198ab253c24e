using System;

namespace Evvitor.Plugin.DatabaseStorage.SupportingTypes
{
    /// <summary>
    /// What of an entity is to be written to the storage. The single flags (AddOrUpdate, Attribute,
    /// the relation updates) select what SetEntitiesToStorage writes; the names an entity sets
    /// (Entity, Attributes, ItemRelations, ...) each carry AddOrUpdate as well, so the entity row
    /// itself is always written with the part that changed. Flags of one transaction are or-ed.
    /// </summary>
    [Flags]
    public enum ChangeTypes
    {
        None = 0,

        /// <summary>The entity row is created or updated.</summary>
        AddOrUpdate = 1,

        /// <summary>The entity's attributes are written.</summary>
        Attribute = 2,

        /// <summary>The item's source and target item relations are written.</summary>
        ItemRelationUpdate = 4,

        /// <summary>The shape's source and target shape relations are written.</summary>
        ShapeRelationUpdate = 8,

        /// <summary>The links between items and diagrams are written.</summary>
        LinkRelationUpdate = 16,

        /// <summary>The memberships between user groups and users are written.</summary>
        MembershipUpdate = 32,

        Entity = AddOrUpdate,

        Attributes = AddOrUpdate | Attribute,

        ItemRelations = AddOrUpdate | ItemRelationUpdate,

        ShapeRelations = AddOrUpdate | ShapeRelationUpdate,

        Links = AddOrUpdate | LinkRelationUpdate,

        Memberships = AddOrUpdate | MembershipUpdate
    }
}
