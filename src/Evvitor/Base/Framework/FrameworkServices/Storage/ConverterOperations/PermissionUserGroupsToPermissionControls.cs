/*
 * Migrates permission data from the older group-based attributes to permission controls in a
 * storage. Run first asks the storage whether it can execute stored procedures. If it can, a
 * database procedure does the whole conversion. Otherwise Run works through two queries in memory.
 * Entities with permission groups get one new OTX_PERMISSION_CONTROL item per group, linked
 * through the permission-controls relation, and their other-user and mode attributes are mapped to
 * the entity's permission-for-other-user setters. A second pass handles entities that only carry
 * the older inheritance, other-user or mode attributes, and both passes run
 * ConvertInheritanceAttribute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;


namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
   public class PermissionUserGroupsToPermissionControls : CustomStorageOperationBase
   {
      /// <summary>
      /// Name of an older other-user mode attribute. For an EntityProxy it is read and cleared on
      /// the proxy's origin entity, not on the proxy.
      /// </summary>
      private const             string ELEMENT_OLD_PERMISSION_OTHER_USER_MODE  = "ATX_PERMISSION_OTHER_USER_MODE";
      /// <summary>
      /// Supplies the data cultures used to copy group names, and is passed to every
      /// permission-for-other-user setter call.
      /// </summary>
      private readonly          IContext  _context;

      public PermissionUserGroupsToPermissionControls(IContext context)
      {
         _context               = context;
      }


      /// <summary>
      /// Convert modelling attribute old -> new values.
      /// </summary>

      private static
      void ConvertInheritanceAttribute(IEntity entity)
      {
         /// Attribute values below were modified in version 19.05.
         /// Allow to convert models to latest (< 19.04) modelling.

         if (entity.GetAttribute("application/x-attribute.permission-inherit-from-parent", CultureInfo.InvariantCulture)?.Value is bool)
         {
            // Example: a stored true ends here as AVTX_INHERIT_PARENT, while a stored false is
            // overwritten just below with AVTX_INHERIT_DEFAULT.
            entity.SetAttributeValue("application/x-attribute.permission-inheritance", CultureInfo.InvariantCulture, "AVTX_INHERIT_PARENT");

            if (!entity.GetAttributeValue<bool>("application/x-attribute.permission-inherit-from-parent", CultureInfo.InvariantCulture))
            {
               entity.SetAttributeValues(
                  "application/x-attribute.permission-inheritance",
                  CultureInfo.InvariantCulture,
                  "AVTX_INHERIT_DEFAULT");
            }

            // The old boolean is cleared only after it has been read above. Once it is null the
            // is-bool test fails, so a second run leaves the new value alone.
            entity.SetAttributeValue("application/x-attribute.permission-inherit-from-parent", CultureInfo.InvariantCulture, null);
         }

         // Same mapping for the ATX_ named pair, independent of the block above, so an entity
         // carrying both old attributes gets both new ones set.
         if (entity.GetAttribute("ATX_PERMISSION_INHERIT_FROM_PARENT", CultureInfo.InvariantCulture)?.Value is bool)
         {
            entity.SetAttributeValues(
               "ATX_PERMISSION_INHERIT_MODE",
               CultureInfo.InvariantCulture,
               "AVTX_INHERIT_PARENT");

            if (!entity.GetAttributeValue<bool>("ATX_PERMISSION_INHERIT_FROM_PARENT", CultureInfo.InvariantCulture))
            {
               entity.SetAttributeValues(
                  "ATX_PERMISSION_INHERIT_MODE",
                  CultureInfo.InvariantCulture,
                  "AVTX_INHERIT_DEFAULT");
            }

            entity.SetAttributeValue("ATX_PERMISSION_INHERIT_FROM_PARENT", CultureInfo.InvariantCulture, null);
         }
      }

      /// <summary>
      /// Create one permission control for each "permission-group".
      /// </summary>
      public override
      bool Run(IStorage storage, ConverterOptions options)
      {
         try
         {
            // Asks the storage which command types it supports. A false return from Execute, or no
            // stored procedure command type, falls through to the in-memory conversion below.
            var supportsupportStoredProcedure = new EntityQuerySupport();

            if (storage.Execute(supportsupportStoredProcedure) &&
                supportsupportStoredProcedure.SupportedCommandTypes.Contains(typeof(IExecuteStoredProcedureCommand)))
            {
               // With stored procedure support the database procedure does the conversion and its
               // result becomes the return value; the entity loops below do not run.
               ExecuteStoredProcedureCommand executeStoredProcedureCommand = new ExecuteStoredProcedureCommand(@"evvitor.[ConvertAttributeToPermissionControls]");

               return storage.Execute(executeStoredProcedureCommand);
            }
         }
         catch (Exception exception)
         {
            // Failures while probing or running the procedure are logged and rethrown, so the
            // in-memory path is never tried as a fallback.
            LoggingUtility.LogException(exception);
            throw;
         }

         /// get all entities with "permission-group" to convert
         IEnumerable<IEntity> entities = storage.FindEntities(new OrderByAttribute[1]{ new OrderByAttribute("application/x-attribute.permission-groups", true) },
                                                             -1,
                                                             null,
                                                             null,
                                         new Or(new ViewAttributeFilter("application/x-attribute.permission-groups", string.Empty, ViewAttributeFilter.ViewAttributeFilterOperator.Contains), new ViewAttributeFilter("ATX_PERMISSION_GROUPS", string.Empty, ViewAttributeFilter.ViewAttributeFilterOperator.Contains)),
                                                             null);

         foreach (IEntity entity in entities)
         {
            // New controls carry ATX_PERMISSION_GROUPS and so match this filter; the called method
            // returns early for OTX_PERMISSION_CONTROL entities, so no control gets controls of
            // its own.
            SetAttributesForEntityWithPermissionGroups(entity, storage);
         }

         /// some entities has no permission-groups
         IEnumerable<IEntity> entitiesButOnesWith = storage.FindEntities(new OrderByAttribute[1]{ new OrderByAttribute("ATX_PERMISSION_INHERIT_FROM_PARENT", true) },
                                                                         -1,
                                                                         null,
                                                                         null,
                                    new Or(new ViewAttributeFilter("application/x-attribute.permission-inherit-from-parent", string.Empty, ViewAttributeFilter.ViewAttributeFilterOperator.Contains),
                                           new ViewAttributeFilter("application/x-attribute.permission-for-other-user",      string.Empty, ViewAttributeFilter.ViewAttributeFilterOperator.Contains),
                                           new ViewAttributeFilter("application/x-attribute.permission-mode",                string.Empty, ViewAttributeFilter.ViewAttributeFilterOperator.Contains),
                                           new ViewAttributeFilter(ELEMENT_OLD_PERMISSION_OTHER_USER_MODE,                   string.Empty, ViewAttributeFilter.ViewAttributeFilterOperator.Contains)),
                                                                     null);

         // Second pass over entities with any of the four older inheritance, other-user or mode
         // attributes; these get only the attribute mapping and no new permission controls.
         foreach (IEntity entity in entitiesButOnesWith)
         {
            SetAttributesForEntityWithoutPermissionGroups(entity);
         }

         // Reached only on the in-memory path, and reports success however many entities were
         // converted.
         return true;
      }

      /// <summary>
      /// Create a new permission control item based on the given permission group.
      /// </summary>

      private
      IItem CreateNewPermissionControlAndSetItsAttributes(IStorage storage, IEntity entity,
                                                          string   group)
      {
         var permissionControlItemType = "OTX_PERMISSION_CONTROL";

         // The item kind comes from the method's definition of OTX_PERMISSION_CONTROL when the
         // application layer storage exposes a method; otherwise default(ItemKind) is used.
         ItemKind itemKind =
            storage.GetFromApplicationLayerStorage<IMethod>(als => als.Context.Method)?.GetItemType(permissionControlItemType)?.DefaultKind ?? default(ItemKind);

         // The origin key ensured here is what the caller collects to link this control to its
         // entity.
         var newPermissionControl = storage.CreateTransientItem(itemKind).EnsureOriginKey();

         newPermissionControl.Type = permissionControlItemType;

         storage.StoreWithDependencies(newPermissionControl);

         // The group is resolved by origin key; when it no longer exists, the name and permission
         // sets are left empty.
         IEntity permissionGroupEntity = storage.LoadByOriginKey<IEntity>(group);

         newPermissionControl.SetAttributeValue("application/x-attribute.is-unmodified-copy", CultureInfo.InvariantCulture, true);
         newPermissionControl.SetAttributeValue("application/x-attribute.readonly-collection-context", CultureInfo.InvariantCulture, ReadOnlyCollectionContext.None);
         newPermissionControl.SetAttributeValue("application/x-attribute.readonly-context", CultureInfo.InvariantCulture, ReadOnlyContext.None);
         // Records on the control the origin key of the group it was made from.
         newPermissionControl.SetAttributeValue("ATX_PERMISSION_GROUPS", CultureInfo.InvariantCulture, group);

         /// Set name
         foreach (CultureInfo culture in _context.DataCultures)
         {
            // Names are copied per data culture. Cultures where the group has no name, or where
            // the group could not be loaded, stay unset.
            object name = permissionGroupEntity?.GetAttributeValue("AT_NAME", culture);

            if (name is not null)
            {
               newPermissionControl.SetAttributeValue("AT_NAME", culture, name);
            }
         }

         // Written even when null, so a group that no longer exists leaves the control without
         // permission sets.
         object permissionSets = permissionGroupEntity?.GetAttributeValue("ATX_PERMISSION_SETS", CultureInfo.InvariantCulture);
         
         newPermissionControl.SetAttributeValue("ATX_PERMISSION_SETS", CultureInfo.InvariantCulture, permissionSets);
         newPermissionControl.SetAttributeValue("application/x-attribute.originkey", CultureInfo.InvariantCulture, entity.OriginKey);

         return newPermissionControl;
      }

      /// <summary>
      /// This entity has no permission-groups but it can have permission-control set in a diffrent way.
      /// </summary>

      void SetAttributesForEntityWithoutPermissionGroups(IEntity entity)
      {
         /// version 19.05
         ConvertInheritanceAttribute(entity);

         // For an EntityProxy the old other-user mode is read and cleared on its origin entity,
         // while the new permission setters are always called on the entity itself.
         IEntity entityToUse = entity
                              // set the attribute on the entity only if the entity with the potential newer permissions was modified
                              is EntityProxy entityProxy
                            ? entityProxy.OriginEntity
                            : entity;

         // Unlike the permission-groups path, both AVTX_PARENT_PERMISSIONS_FOR_OTHER_USERS and
         // AVTX_EXCLUDE_OTHER_USERS map to unchanged here. This holds for the old mode and for
         // both attributes checked below.
         if (entityToUse.GetAttribute(ELEMENT_OLD_PERMISSION_OTHER_USER_MODE, CultureInfo.InvariantCulture) is not null &&
             entityToUse.GetAttributeValue<string>(ELEMENT_OLD_PERMISSION_OTHER_USER_MODE, CultureInfo.InvariantCulture).In("AVTX_PARENT_PERMISSIONS_FOR_OTHER_USERS",
                                                                                                                            "AVTX_EXCLUDE_OTHER_USERS"))
         {
            entity.SetPermissionForOtherUserToUnchanged(_context);

            // delete old attribute
            entityToUse.SetAttributeValue(ELEMENT_OLD_PERMISSION_OTHER_USER_MODE, CultureInfo.InvariantCulture, null);
         }

         /// entity has no "permission-groups"
         if (entity.GetAttribute("application/x-attribute.permission-for-other-user", CultureInfo.InvariantCulture) is not null &&
             entity.GetAttributeValue<string>("application/x-attribute.permission-for-other-user", CultureInfo.InvariantCulture).In("AVTX_PARENT_PERMISSIONS_FOR_OTHER_USERS",
                                                                                                                                    "AVTX_EXCLUDE_OTHER_USERS"))
         {
            // This attribute is only mapped, not cleared, whereas permission-mode below is cleared
            // after mapping.
            entity.SetPermissionForOtherUserToUnchanged(_context);
         }

         if (entity.GetAttribute("application/x-attribute.permission-mode", CultureInfo.InvariantCulture) is not null &&
             entity.GetAttributeValue<string>("application/x-attribute.permission-mode", CultureInfo.InvariantCulture).In("AVTX_PARENT_PERMISSIONS_FOR_OTHER_USERS",
                                                                                                                          "AVTX_EXCLUDE_OTHER_USERS"))
         {
            entity.SetPermissionForOtherUserToUnchanged(_context);
            entity.SetAttributeValue("application/x-attribute.permission-mode", CultureInfo.InvariantCulture, null);
         }
      }

      /// <summary>
      /// Create a new permission-control for each permission-group and set the permission-controls for an entity.
      /// </summary>

      void SetAttributesForEntityWithPermissionGroups(IEntity entity, IStorage storage)
      {
         // don't migrate the permission controls which may exist already
         if ("OTX_PERMISSION_CONTROL".Equals(entity.Type))
         {
            // skip
            return;
         }

         // Collects the new controls' origin keys in group order. With no groups the list stays
         // empty, and the permission-controls relation is set to an empty list.
         var permissionControls = new List<string>();

         /// create a new permission control item for every permission group
         IEnumerable<string> permissionGroups = RelatedEntitiesContext.GetOriginKeys(entity, "application/x-attribute.permission-groups", null);

         foreach (string group in permissionGroups)
         {
            // Each group gets its own new control, even when several entities refer to the same
            // group.
            IItem newPermissionControl2 = CreateNewPermissionControlAndSetItsAttributes(storage, entity, group);

            permissionControls.Add(newPermissionControl2.OriginKey);
         }

         /// set new permission controls
         RelatedEntitiesContext.SetOriginKeys(entity, "application/x-attribute.permission-controls", permissionControls, null);

         // version 19.05
         ConvertInheritanceAttribute(entity);

         // As in the path without groups, the older other-user mode lives on the proxy's origin
         // entity.
         IEntity entityToUse = entity is EntityProxy entityProxy
                             ? entityProxy.OriginEntity
                             : entity;

         // entity was modified on an older releases *and* on 19.12 etc.
         if (entityToUse.GetAttribute(ELEMENT_OLD_PERMISSION_OTHER_USER_MODE, CultureInfo.InvariantCulture) is not null &&
             entityToUse.GetAttributeValue<string>(ELEMENT_OLD_PERMISSION_OTHER_USER_MODE, CultureInfo.InvariantCulture) == "AVTX_EXCLUDE_OTHER_USERS")
         {
            // Only AVTX_EXCLUDE_OTHER_USERS maps to no permissions. Any other old value, including
            // AVTX_PARENT_PERMISSIONS_FOR_OTHER_USERS, is dropped in the else branch.
            entity.SetPermissionForOtherUserToNoPermissions(_context);
            // delete old attribute value on 19.04
            entityToUse.SetAttributeValue(ELEMENT_OLD_PERMISSION_OTHER_USER_MODE,
                                          CultureInfo.InvariantCulture,
                                          null);
         }
         else
         {
            // if the old attribute exist, but has another value - delete it
            entityToUse.SetAttributeValue(ELEMENT_OLD_PERMISSION_OTHER_USER_MODE,
                                          CultureInfo.InvariantCulture,
                                          null);

            // this entity is modified on 18.X but has not modified permission groups on 19.X
            if (entity.GetAttribute("application/x-attribute.permission-for-other-user", CultureInfo.InvariantCulture) is not null &&
                entity.GetAttributeValue<string>("application/x-attribute.permission-for-other-user", CultureInfo.InvariantCulture) == "AVTX_EXCLUDE_OTHER_USERS")
            {
               entity.SetPermissionForOtherUserToNoPermissions(_context);
            }
            else
            {
               // Every entity on this path gets one of the two setter calls from this if/else, and
               // the mode checks below may call a setter again afterwards.
               entity.SetPermissionForOtherUserToUnchanged(_context);
            }
         }

         // The mode attributes are checked in a fixed order. The two AVTX_EXCLUDE_OTHER_USERS
         // checks come first and set no permissions, then the two checks below set unchanged for a
         // remaining value other than AVTX_OTHER_USERS_NO_PERMISSIONS.
         if (entity.GetAttribute("application/x-attribute.permission-mode", CultureInfo.InvariantCulture) is not null &&
             entity.GetAttributeValue<string>("application/x-attribute.permission-mode", CultureInfo.InvariantCulture) == "AVTX_EXCLUDE_OTHER_USERS")
         {
            entity.SetPermissionForOtherUserToNoPermissions(_context);

            entity.SetAttributeValue("application/x-attribute.permission-mode",
                                     CultureInfo.InvariantCulture,
                                     null);
         }

         if (entity.GetAttribute("ATX_PERMISSION_MODE", CultureInfo.InvariantCulture) is not null &&
             entity.GetAttributeValue<string>("ATX_PERMISSION_MODE", CultureInfo.InvariantCulture) == "AVTX_EXCLUDE_OTHER_USERS")
         {
            entity.SetPermissionForOtherUserToNoPermissions(_context);

            entity.SetAttributeValue("ATX_PERMISSION_MODE",
                                     CultureInfo.InvariantCulture,
                                     null);
         }

         if (entity.GetAttribute("application/x-attribute.permission-mode", CultureInfo.InvariantCulture) is not null &&
             entity.GetAttributeValue<string>("application/x-attribute.permission-mode", null) != "AVTX_OTHER_USERS_NO_PERMISSIONS")
         {
            entity.SetPermissionForOtherUserToUnchanged(_context);

            entity.SetAttributeValue("application/x-attribute.permission-mode", CultureInfo.InvariantCulture, null);
         }

         // Example: an ATX_PERMISSION_MODE of AVTX_PARENT_PERMISSIONS_FOR_OTHER_USERS skips the
         // exclude block above and lands here, giving unchanged and clearing the attribute.
         // AVTX_OTHER_USERS_NO_PERMISSIONS matches neither block and is kept.
         if (entity.GetAttribute("ATX_PERMISSION_MODE", CultureInfo.InvariantCulture) is not null &&
             entity.GetAttributeValue<string>("ATX_PERMISSION_MODE", CultureInfo.InvariantCulture) != "AVTX_OTHER_USERS_NO_PERMISSIONS")
         {
            entity.SetPermissionForOtherUserToUnchanged(_context);

            // The last step removes the permission-groups attribute through the storage, after the
            // new controls have already been linked above.
            entity.SetAttributeValue("ATX_PERMISSION_MODE", CultureInfo.InvariantCulture, null);
         }

         /// delete the permission-groups attribute
         entity.DeleteAttribute(storage,
                                "application/x-attribute.permission-groups",
                                CultureInfo.InvariantCulture);
      }
   }
}
