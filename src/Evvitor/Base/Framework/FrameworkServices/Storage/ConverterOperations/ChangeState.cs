/*
 * Moves version entities to a configured release-cycle state by running a matching transition. Run
 * gets the release behaviour from the entity's application-layer storage and picks the acting
 * user. It can also gather the latest versions of associated subjacent entities through
 * CollectSubjacent. It then calls DoChangeIfPossible on each gathered entity, with the bound
 * entity last. Each change runs in its own transaction scope, and warnings go to the converter's
 * event log unless IgnoreWarnings is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization.BasicXml;
using Evvitor.Base.Framework.Services;
using OperationSetting=Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter.OperationSetting;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
  /// <summary>
  /// This entity operation changes the state of the entity to the given state.
  /// </summary>
  /// <code language="xml">
  /// &lt;Entity Type="File"&gt;
  ///   &lt;Convert&gt;
  ///     &lt;Operation type="Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations.ChangeState"&gt;
  ///       &lt;Setting key="TargetState" value="1" /&gt;
  ///       &lt;Setting key="ChangeSubjacent" value="false" /&gt;
  ///       &lt;Setting key="PreventAutoTransition" value="false" /&gt;
  ///       &lt;Setting key="IgnoreConstraints" value="false" /&gt;
  ///       &lt;Setting key="IgnoreWarnings" value="false" /&gt;
  ///     &lt;/&gt;
  ///   &lt;/&gt;
  /// &lt;/&gt;
  /// </code>
  public class ChangeState : CustomEntityOperationBase
  {
    private readonly bool _changeSubjacent;
    private readonly bool _ignoreConstraints;
    private readonly bool _ignoreWarnings;
    private readonly string _preferedTransitionKey;
    private readonly bool _preventAutoTransition;
    private readonly string _targetState;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="settings">The settings of this operation.</param>
    public ChangeState(OperationSetting settings)
    {
      // With null settings every flag stays false and _targetState stays null.
      if (settings != null)
      {
        _targetState = settings.TryGetValue("TargetState", out var setting) ? setting.Value : null;
        _ignoreConstraints = settings.GetValueBool("IgnoreConstraints");
        _changeSubjacent = settings.GetValueBool("ChangeSubjacent");
        _preventAutoTransition = settings.GetValueBool("PreventAutoTransition");
        // PreferedTransition is optional, so a missing setting leaves null. The preferred match in
        // DoChangeIfPossible then only hits transitions whose Key is null.
        _preferedTransitionKey = settings.TryGetValue("PreferedTransition", out setting) ? setting.Value : null;
        _ignoreWarnings = settings.GetValueBool("IgnoreWarnings");
      }
    }

    /// <summary>
    /// Change the status of the <paramref name="entity"/>.
    /// </summary>
    /// <param name="entity">entity which status shall be changed</param>
    /// <param name="options">options of converter</param>
    /// <returns>true is evaluated and result, false if condition is not fulfilled</returns>
    public override bool Run(IEntity entity, ConverterOptions options)
    {
      // A null entity or a storage without a release behaviour yields null here, and Run returns
      // false.
      var behaviour = entity?.Storage.GetFromApplicationLayerStorage(
        als => als.Context.Behaviours
      )?.ReleaseBehaviour;

      if (behaviour == null)
      {
        return false;
      }

      if (!behaviour.IsVersionEntity(entity?.Type))
      {
        return false;
      }

      var allSuccessful = true;


      var toChange = new List<IEntity>();
      // Admins act as a privileged user, and that user is passed to every version lookup,
      // transition query and transition execution below.
      var user = behaviour.GetCurrentUser();
      if (user.IsAdmin())
      {
        user = user.AsPrivileged();
      }

      if (_changeSubjacent)
      {
        CollectSubjacent(entity, toChange, behaviour, user, options);
      }

      // The bound entity is added after the subjacent ones, so their states change before its own.
      toChange.Add(entity);
      foreach (var entityToChange in toChange)
      {
        DoChangeIfPossible(entityToChange, behaviour, user, options);
      }

      return allSuccessful;
    }

    private void CollectSubjacent(
      IEntity entity,
      List<IEntity> toChange,
      ReleaseCycleBehaviourBase releaseBehaviour,
      IUser currentUser,
      ConverterOptions options
    )
    {
      // The set removes only identical tuples. The same entity paired with a different type or
      // string still appears twice, so it can be changed twice.
      var tuples = new HashSet<Tuple<IEntityType, IEntity, string>>();
      releaseBehaviour.ValidateAssociatedFreezableElements(entity, tuples);
      foreach (var subEntity in tuples.Select(t => t.Item2))
      {
        // Version lookup falls back in order: latest version visible as Viewer, then as Editor,
        // then the sub-entity itself if its element type counts it as a version entity.
        var lastVersion =
          releaseBehaviour.GetLastVersionEntity(subEntity, Role.Viewer, currentUser);

        if (lastVersion == null)
        {
          lastVersion =
            releaseBehaviour.GetLastVersionEntity(subEntity, Role.Editor, currentUser);
        }

        if (lastVersion == null)
        {
          var et = releaseBehaviour.GetReleaseCycleElementType(subEntity);
          if (et != null && et.IsVersionEntity(subEntity))
          {
            lastVersion = subEntity;
          }
        }

        if (lastVersion != null)
        {
          toChange.Add(lastVersion);
        }
        else
        {
          // Sub-entities outside any release cycle are skipped silently; only those with an
          // element type produce the warning.
          var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(subEntity);
          if (releaseCycleElementType != null && !_ignoreWarnings)
          {
            var logging = options?.EventLog;
            logging?.LogWarning(
              0,
              "ChangeState of entity {Type} ({OriginKey}): No Version entity found for subjacent {SubEntityType} ({SubEntityOriginKey}).",
              entity.Type,
              entity.OriginKey,
              subEntity?.Type,
              subEntity?.OriginKey
            );
          }
        }
      }
    }

    private void DoChangeIfPossible(
      IEntity entityToChange,
      ReleaseCycleBehaviourBase releaseBehaviour,
      IUser currentUser,
      ConverterOptions options
    )
    {
      using (var scope = new TransactionScope(entityToChange.Storage))
      {
        var transitions = Enumerable.Empty<ReleaseCycleTransition>();
        var allowedModes = new[]
        {
          ReleaseCycleTransitionExecutionMode.Internal,
          ReleaseCycleTransitionExecutionMode.Manual,
          ReleaseCycleTransitionExecutionMode.Auto
        };

        // With IgnoreConstraints every transition in the three modes is considered; otherwise only
        // those the user may run.
        transitions = _ignoreConstraints
          ? releaseBehaviour.GetTransitions(entityToChange, allowedModes)
          : releaseBehaviour.GetUserTransitions(entityToChange, currentUser, allowedModes);

        // An empty state is filled with the element type's initial state. For a proxy, the value
        // is written on its origin entity.
        var currentState = releaseBehaviour.GetCurrentState(entityToChange);

        //get initial state if no state set
        if (string.IsNullOrWhiteSpace(currentState))
        {
          var et = releaseBehaviour.GetReleaseCycleElementType(entityToChange);
          if (et != null)
          {
            StorageUtility.SetAttributeValue(
              (entityToChange as Storage.ApplicationLayer.EntityProxy)?.OriginEntity ??
              entityToChange,
              et.StateAttribute,
              et.InitialState
            );
          }
        }

        // Example: transitions A (Key "p", target "2") and B (Key "q", target "2"), with
        // TargetState "2". PreferedTransition "q" selects B, while "x" falls back to the first
        // match, A.
        var transition =
          transitions.FirstOrDefault(
            t => t.Key == _preferedTransitionKey && t.TargetState == _targetState
          )
          ?? transitions.FirstOrDefault(t => t.TargetState == _targetState);

        if (transition != null)
        {
          transition.Execute(releaseBehaviour, entityToChange, currentUser);

          //"check if the currentState is equal to the desired _targetState"
          var changedState = releaseBehaviour.GetCurrentState(entityToChange);
          // Ordinal string comparison: the warning fires when the executed transition did not end
          // in TargetState, but the scope is still committed.
          if (changedState != _targetState && !_ignoreWarnings)
          {
            var logging = options?.EventLog;
            logging?.LogWarning(
              0,
              "ChangeState of entity {Type} ({OriginKey}): state of entity could not be changed to {TargetState}",
              entityToChange.Type,
              entityToChange.OriginKey,
              _targetState
            );
          }
        }
        else
        {
          // Both branches return before scope.Commit, so an entity without a matching transition
          // leaves its scope uncommitted.
          if (_ignoreWarnings)
          {
            return;
          }

          {
            var logging = options?.EventLog;
            logging?.LogWarning(
              0,
              "ChangeState of entity {Type} ({OriginKey}): no transition found to change of entity to {TargetState}",
              entityToChange.Type,
              entityToChange.OriginKey,
              _targetState
            );
          }
          return;
        }

        // Auto transitions run after the chosen transition and may move the entity past
        // TargetState unless PreventAutoTransition is set.
        if (!_preventAutoTransition)
        {
          releaseBehaviour.ExecuteAutoTransitions(entityToChange, currentUser);
        }

        scope.Commit();
      }
    }
  }
}
