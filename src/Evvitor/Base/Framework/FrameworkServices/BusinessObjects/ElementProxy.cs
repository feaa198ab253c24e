using System.ComponentModel;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
  public interface IBindableView : ITypedList
  {
    #region Properties

    IStorage Storage { get; }

    #endregion
  }

  /// <summary>
  /// Values are explicit and not consecutive, so keep them as they are when persisted.
  /// </summary>
  public enum ElementProxyType
  {
    Element = 1,

    RootElement = 5
  }

  public enum ElementProxyState
  {
    /// <summary>
    ///   Factory value.
    /// </summary>
    Default = 0,

    /// <summary>
    /// Describes elements that are deleted but should be displayed in the web to be able to restore the element. Soft deleted.
    /// </summary>
    Removed = 1,
  }

  /// <summary>
  /// Internal to this assembly; not visible to plugins.
  /// </summary>
  enum GenerationType
  {
    /// <summary>
    /// Indicates that the property value should be the current user name at creation time.
    /// </summary>
    CurrentUserName,

    /// <summary>
    /// Indicates that the property value should be the current date and time at creation time.
    /// </summary>
    CurrentDateTime,
  }
}
