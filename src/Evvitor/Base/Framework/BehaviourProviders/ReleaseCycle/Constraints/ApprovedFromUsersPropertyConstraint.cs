/*
 * Decides whether a release-cycle transition may proceed based on approvals recorded on the
 * entity's last task shapes. The constructor reads the configured user properties and an approval
 * threshold. IsMatched counts approved task shapes and fetches per-attribute approval counts from
 * customization, then walks the approved tasks to credit each expected approver once. The
 * per-attribute counts pass through AdjustApprovalCounts, which caps them by the users available,
 * and UpdateApprovalCounts, which decrements them per approval. With user properties configured,
 * the transition passes only once every custom count is used up and a user or native threshold is
 * met; without them the native threshold alone decides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Customizations;

namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle.Constraints
{
  public class ApprovedFromUsersPropertyConstraint : TransitionConstraintBase
  {
    private readonly IContext _context;
    /// <summary>
    /// Threshold of approved task shapes: null means every shape must be approved, and an absent
    /// setting gives 0.
    /// </summary>
    private readonly int? _countOfApprovals;
    /// <summary>
    /// Per-attribute required approval counts built from the property list; when it is non-empty
    /// its keys replace _userProperties, so later resolution uses those keys rather than the raw
    /// configured strings.
    /// </summary>
    private readonly SortedDictionary<string, int?> _userAttributesToApprovalCounts;
    private readonly HashSet<string> _userProperties;

    public ApprovedFromUsersPropertyConstraint(IContext context, ConstraintSetting settings)
    {
      if(context == null)
        throw new ParameterException(nameof(context), ".ctor");

      if(settings == null)
        throw new ParameterException(nameof(settings), ".ctor");

      _context = context;

      _userProperties = settings.TryGetValue("UserProperties", out var ks)
        ? ks.SplitValueToHashSet()
        : new HashSet<string>();

      // An absent "CountOfApprovals" yields 0, which makes the native threshold hold whenever at
      // least one task shape exists.
      _countOfApprovals = settings.TryGetValue("CountOfApprovals", out ks)
        ? ks.ValueToNullableInt()
        : 0;

      _userAttributesToApprovalCounts = UserUtility.BuildUserAttributeToApprovalCountDictionary(_userProperties);

      if(_userAttributesToApprovalCounts.IsNotEmpty())
        _userProperties = new HashSet<string>(_userAttributesToApprovalCounts.Keys);
    }

    protected override bool IsMatched(
      ReleaseCycleTransition transition,
      IEntity entity,
      IUser user,
      out string message)
    {
      message = null;
      
      var releaseBehaviour = _context.Behaviours?.ReleaseBehaviour;

      if(releaseBehaviour == null)
        throw new ParameterException(nameof(releaseBehaviour), nameof(IsMatched));

      if(entity == null)
        throw new ParameterException("entity", "IsMatched");

      var taskShapes = releaseBehaviour.GetLastTaskShapes(entity);
      // With no task shapes there is nothing to approve, so the transition is refused without a
      // message.
      if(taskShapes.IsEmpty())
        return false;

      var taskShapesCount = taskShapes.Count();

      var approvedTaskShapesCount = taskShapes.Count(
        s =>
          _context.Method.MethodEntryComparer.Equals(
            StorageUtility.GetAttributeValue<string>(s.Item, "ATX_TASK_STATUS"),
            "AVTX_TASK_STATUS_RELEASE_APPROVED"));

      // Example: with 3 shapes of which 2 are approved, a threshold of 2 passes, while a null
      // threshold fails because it needs all 3.
      var hasRequiredNativeApproveCountOfCustomTaskShapes =
        _countOfApprovals == null
          ? approvedTaskShapesCount == taskShapesCount
          : approvedTaskShapesCount >= _countOfApprovals;

      // ToDictionary hands the customization lookup a fresh copy, so the mutations below never
      // touch the field.
      var approvalCountByUserAttributesOutOfCustomization =
        CustomizationUtility.GetApprovalCountsFromCustomization(
          _context,
          entity,
          _userAttributesToApprovalCounts.ToDictionary(k => k.Key, v => v.Value));

      if(_userProperties.IsNotEmpty())
      {
        var relevantAttributesByUser = new SortedDictionary<string, List<string>>();

        // Each attribute is resolved on its own, both to cap its required count by the users it
        // names and to record which attributes each user was reached through.
        foreach(var userAttribute in _userProperties)
        {
          var usersByUserAttribute = UserUtility.ResolveUsers(
            entity,
            userAttribute.YieldThis(),
            user,
            out var userAttributesWithoutUsers);

          approvalCountByUserAttributesOutOfCustomization = AdjustApprovalCounts(
            approvalCountByUserAttributesOutOfCustomization,
            usersByUserAttribute,
            taskShapesCount,
            userAttribute);

          relevantAttributesByUser = CreateAttributesByUserMapping(relevantAttributesByUser, userAttribute, usersByUserAttribute);
        }

        // These distinct users across all properties are the approvals expected; none at all fails
        // with the relevant-users message.
        var uniqueUsers = UserUtility
          .ResolveUsers(
            entity,
            _userProperties,
            user,
            out var unresolvedUserAttributes)
          .Distinct();

        if(uniqueUsers.IsEmpty())
        {
          message = Resources.ApprovedFromUsersConstraint_Message_RelevantUsersExisting;
          return false;
        }

        // Origin keys are removed as approvals are found, so whatever remains is still pending.
        var agreeingUsers = uniqueUsers.Select(u => u.OriginKey).ToList();

        var taskBehaviour = _context.Behaviours.TaskBehaviour;
        var taskAssignedToAttributeName =
          taskBehaviour.AttributeAssignedTo
          ?? "ATX_ASSIGNED_TO";

        // DistinctBy on origin key makes a task item that appears in several shapes count once.
        var taskObjects = taskShapes
          .Select(s => s.Item)
          .DistinctBy(i => i.OriginKey);

        // After this loop the result needs every custom count used up, and then no pending users,
        // the native threshold met, or exactly one expected user with any approved shape; e.g.
        // users X and Y with only X's task approved and a threshold of 2 fails.
        foreach(var taskObject in taskObjects)
        {
          var isTaskShapeApproved =
            _context.Method.MethodEntryComparer.Equals(
              StorageUtility.GetAttributeValue<string>(taskObject, "ATX_TASK_STATUS"),
              "AVTX_TASK_STATUS_RELEASE_APPROVED");

          if(!isTaskShapeApproved)
            continue;

          var approverEntityOriginKey =
            RelatedEntitiesContext.GetOriginKey(
              taskObject,
              taskAssignedToAttributeName,
              null);

          if(string.IsNullOrWhiteSpace(approverEntityOriginKey))
            continue;

          // If any original-assigned-to user of the task is still pending, that user is credited
          // instead of the current assignee.
          foreach(var userEntity in
            UserUtility.ResolveUsers(taskObject, "application/x-attribute.original-assigned-to".YieldThis()))
          {
            if(agreeingUsers.Contains(userEntity.OriginKey))
            {
              approverEntityOriginKey = userEntity.OriginKey;
              break;
            }
          }

          if(!agreeingUsers.Contains(approverEntityOriginKey))
            continue;

          // Removing the key makes each user count once even if they approved several tasks.
          agreeingUsers.Remove(approverEntityOriginKey);

          // An approver reached through two attributes decrements the count of both.
          if(approvalCountByUserAttributesOutOfCustomization.IsNotEmpty() &&
             relevantAttributesByUser.ContainsKey(approverEntityOriginKey))
          {
            approvalCountByUserAttributesOutOfCustomization =
              UpdateApprovalCounts(approvalCountByUserAttributesOutOfCustomization,
                relevantAttributesByUser[approverEntityOriginKey]);
          }
        }

        /* When a custom approval count exists at this point to filter the relevant users, and this user
           has still not approved the check-in yet, the check-in is rejected.
           When there are no custom approval counts at all, we check whether all necessary users
           have approved the check-in. */
        return
          approvalCountByUserAttributesOutOfCustomization.IsEmpty() &&
          (agreeingUsers.IsEmpty() ||
          hasRequiredNativeApproveCountOfCustomTaskShapes ||
            (uniqueUsers.Count() == 1 && approvedTaskShapesCount > 0));
      }

      return hasRequiredNativeApproveCountOfCustomTaskShapes;
    }

    /// <summary>
    /// Caps one attribute's required count by the number of users it resolves to: no users removes
    /// the requirement, a null count becomes min(users, taskShapesCount), otherwise min(users,
    /// count); e.g. 2 users with a configured 3 gives 2. The same dictionary is mutated and
    /// returned.
    /// </summary>
    private Dictionary<string, int?> AdjustApprovalCounts(
      Dictionary<string, int?> userAttributesToApprovalCounts,
      IEnumerable<IUser> users,
      int taskShapesCount,
      string userAttribute)
    {
      if(userAttributesToApprovalCounts.IsEmpty() || string.IsNullOrWhiteSpace(userAttribute))
        return userAttributesToApprovalCounts;

      if(userAttributesToApprovalCounts.ContainsKey(userAttribute))
      {
        if(users.IsEmpty())
          userAttributesToApprovalCounts.Remove(userAttribute);
        else if(userAttributesToApprovalCounts[userAttribute] == null)
          userAttributesToApprovalCounts[userAttribute] =
            Math.Min(users.Count(), taskShapesCount);
        else
          userAttributesToApprovalCounts[userAttribute] =
            Math.Min(users.Count(),
              userAttributesToApprovalCounts[userAttribute].Value);
      }

      return userAttributesToApprovalCounts;
    }

    /// <summary>
    /// Appends userAttribute to each resolved user's list, keyed by origin key, creating the list
    /// on first sight.
    /// </summary>
    private SortedDictionary<string, List<string>> CreateAttributesByUserMapping(
      SortedDictionary<string, List<string>> relevantAttributesByUser,
      string userAttribute,
      IEnumerable<IUser> users)
    {
      var result = relevantAttributesByUser ?? new SortedDictionary<string, List<string>>();
      
      foreach(var userOriginKey in users.Select(u => u.OriginKey))
      {
        if(!result.ContainsKey(userOriginKey))
          result[userOriginKey] = new List<string> { userAttribute };
        else
          result[userOriginKey].Add(userAttribute);
      }

      return result;
    }

    /// <summary>
    /// Decrements each listed attribute's count by one and drops it at zero; a null count stays
    /// because both comparisons are false for null. Empty input on either side returns a new empty
    /// dictionary, which clears every pending count for the caller.
    /// </summary>
    private Dictionary<string, int?> UpdateApprovalCounts(Dictionary<string, int?> userAttributesToApprovalCounts, List<string> relevantAttributes)
    {
      if(userAttributesToApprovalCounts.IsEmpty() || relevantAttributes.IsEmpty())
        return new Dictionary<string, int?>();

      foreach(var attribute in relevantAttributes)
      {
        if(userAttributesToApprovalCounts.ContainsKey(attribute))
        {
          if(userAttributesToApprovalCounts[attribute] > 0)
            userAttributesToApprovalCounts[attribute] =
              --userAttributesToApprovalCounts[attribute];

          if(userAttributesToApprovalCounts[attribute] == 0)
            userAttributesToApprovalCounts.Remove(attribute);
        }
      }

      return userAttributesToApprovalCounts;
    }
  }
}
