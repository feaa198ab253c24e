namespace Evvitor.Base.Framework.BehaviourProviders.ReleaseCycle
{
  public interface IReleaseCycleTransition
  {
    #region Methods

    /// <summary>
    /// Executes the Release Cycle Transition
    /// </summary>
    /// <param name="entity">
    /// Entity on which the release cycle transition is executed.
    /// </param>
    /// <param name="parentEntity">
    /// Provides a possibility to loop in the parent element via IProxy.ParentProxy.OriginalEntity.
    /// <see cref="IEntity.GetSpecificHierarchyNodeKeys(string)"/>.
    /// Parent entities will be identified by the parent hierarchies per language.
    /// Execution is the default.
    /// </param>
    /// <param name="user">
    /// Current user.
    /// </param>
    /// <returns>
    /// Returns the resulting state of the release cycle.
    /// If the Release Cycle State returned is null or an empty string
    /// the enabled states from the Release Cycle State box will not be overridden.
    /// Otherwise the enabled states will be set to the new state(s)
    /// </returns>
    string Execute(IEntity entity, IEntity parentEntity, IUser user);

    /// <summary>
    /// Executes after Executing and before the state is stored at the element in the database.
    /// This method can be used to make additional changes on the Entity.
    /// </summary>
    /// <param name="entity">
    /// Entity on which the release cycle transition is executed.
    /// </param>
    void OnExecuted(IEntity entity, IUser user);

    /// <summary>
    /// Executes before the state is stored on the element.
    /// This method can be used to make additional changes on the entity.
    /// </summary>
    /// <param name="entity">
    /// Entity on which the release cycle transition is executed.
    /// </param>
    /// <param name="user">
    /// Executing user.
    /// </param>
    void OnExecuting(IEntity entity, IUser user);
    #endregion
  }
}
