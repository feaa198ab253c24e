using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
  /// <summary>
  /// IsPersistent and IsTransient are separate flags; read both instead of assuming that one is the
  /// negation of the other.
  /// </summary>
  public interface IStorable
  {
    bool IsPersistent { get; }

    bool IsTransient { get; }

    /// <summary>
    /// Use the key with IStorage.Load to fetch the object again.
    /// </summary>
    IPrimaryKey PrimaryKey { get; }

    IStorage Storage { get; }
  }

  public interface IViaShapesConnectedItemsArgs : ICommandArgs
  {
    #region Properties

    /// <summary>
    /// Shape or item types at the far end of a connection.
    /// </summary>
    IEnumerable<string> ConnectedShapeOrItemTypes { get; }

    /// <summary>
    /// Types of the connecting shapes or items themselves.
    /// </summary>
    IEnumerable<string> ConnectionShapeOrItemTypes { get; }

    Method.Direction Direction { get; }

    IEnumerable<IItem> Items { get; }

    Paging Paging { get; }

    /// <summary>
    /// Settable so the command executor can write the found items back into the arguments.
    /// </summary>
    IEnumerable<IItem> SearchResult { get; set; }
    #endregion
  }

  #region Delegates

  /// <summary>
  ///   Called if Entities, ElementTypes or AttributeTypes have changed in the Studio repository *.
  /// </summary>
  [System.Serializable]
  public delegate void StorageChangedEventHandler(object sender, StorageChangedEventArgs args);
  #endregion

  #region Enumerations

  public enum StorageChangedAction
  {
    /// <summary>
    ///   An IModelElement got into the repository.
    /// </summary>
    Create,

    /// <summary>
    ///   An IModelElement was restored.
    /// </summary>
    Store,

    /// <summary>
    ///   An IModelElement was deleted.
    /// </summary>
    Delete,

    /// <summary>
    ///   Changes have been saved to the repository.
    /// </summary>
    Commit,

    /// <summary>
    ///   Changes have been reverted.
    /// </summary>
    Rollback
  }

  public enum SearchArgsFilterMode
  {
    /// <summary>
    /// An include filter should be applied. 
    /// Elements that do not pass the filter are omitted.
    /// </summary>
    Include,

    /// <summary>
    /// An exclude filter should be applied. 
    /// Elements that pass the filter are omitted.
    /// </summary>
    Exclude,

    /// <summary>
    /// The filter should be ignored. 
    /// In case of string filters of attribute types or element types the filters operate recursively on all subordinate string values.
    /// In case of filters of element type or attributes filters check if a type is assignable from another type.
    /// So no entry does not mean absence of the any element. 
    /// This mode will be applied if the given filter input is null or empty.
    /// </summary>
    Ignore,

    Positive = Include,
    Negative = Exclude,
    Undefined = Ignore,
  }
  #endregion
}
