/*
 * Applies a customization entity to the members contexts in the view definitions. It reads a
 * relation attribute key from the entity and finds every non-read-only related context in all
 * group definitions whose relation attribute matches that key, ignoring case. It then copies two
 * boolean flags from the entity onto each of them. Configure returns true only when at least one
 * context was updated. Null input, a missing key, no match or an exception gives false, and the
 * exception is logged.
 */
using System;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Services.Customizations
{
  public class ExtendUsersContextCustomization : ConfigCustomizationBase
  {
    private const string TYPE = "OTX_CUSTOMIZATION_EXTEND_USERS_CONTEXT";

    public override string ConfigurationEntityType => TYPE;

    public override bool Configure(IContext context, IEntity entity)
    {
      try
      {
        if (context == null)
          return false;
        if (entity == null)
          return false;
        const string validForUsersContextKey = "ATX_CUSTOMIZATION_VALID_FOR_USERS_CONTEXT";
        var relationAttributeKey = 
          StorageUtility.GetAttributeValue<string>(entity, validForUsersContextKey, CultureInfo.InvariantCulture);
        if (relationAttributeKey == null)
          return false;
        // A context must be a RelatedContextBase that is not ReadOnly and that implements both
        // ICustomizableMembersContext and IRelationAttributeContext; e.g. key "ATX_MEMBERS"
        // matches "atx_members". The query is deferred, so IsEmpty and the foreach each enumerate
        // it.
        var mutableMembersContexts =
          context.Views.OrderedGroupDefinitions.SelectMany(g => 
            g.OrderedItems.OfType<RelatedContextBase>().Where(u => !u.ReadOnly).OfType<ICustomizableMembersContext>().
              Where(u => u is IRelationAttributeContext attributeContext &&
                         StringComparer.OrdinalIgnoreCase.Equals(attributeContext.RelationAttribute,
                           relationAttributeKey)).Select(u => u as ICustomizableMembersContext));
        if (mutableMembersContexts.IsEmpty<ICustomizableMembersContext>())
          return false;
        // Every matching context receives the same two flag values from the entity.
        foreach (var mutableMembersContext in mutableMembersContexts)
        {
          var attributeValue = 
            StorageUtility.GetAttributeValue<bool>
              (entity, "ATX_CUSTOMIZATION_INITIAL_VALUE_FROM_PARENT", CultureInfo.InvariantCulture);
          mutableMembersContext.InitialValueFromParent = attributeValue;
          var isOnlyMaintainedUserCanRemove = 
            StorageUtility.GetAttributeValue<bool>
              (entity, "ATX_CUSTOMIZATION_ONLY_MAINTAINED_USER_CAN_REMOVE", CultureInfo.InvariantCulture);
          mutableMembersContext.OnlyMaintainedUserCanRemove = isOnlyMaintainedUserCanRemove;
        }
        return true;
      }
      catch (Exception ex)
      {
        // The exception is logged rather than rethrown, so the caller only sees false.
        LoggingUtility.LogException(ex);
        return false;
      }
    }
  }
}
