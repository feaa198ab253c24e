using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Method;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Evvitor.Base.Framework.BusinessObjects
{
  public enum MoveAction
  {
    Up,
    Down
  }

  /// <summary>
  /// View over a proxy that supplies properties dynamically through ICustomTypeDescriptor for
  /// binding.
  /// </summary>
  public interface IProxyViewBase : ICustomTypeDescriptor, IDynamicPropertyProvider
  {
    #region Properties

    /// <summary>
    /// The encapsulated proxy
    /// </summary>
    ProxyBase Proxy { get; }

    /// <summary>
    /// Contains the selected values
    /// </summary>
    ReadOnlyDictionary<string, IAttributeType> SelectionValueAttributes { get; }

    #endregion

    #region Methods

    /// <summary>
    ///  Determines if there is nothing to display
    /// </summary>
    /// <param name="role"> The active Role in the framework, this is to allow for
    /// differentiating the empty context. For instance  has an attribute with role PassiveView specified
    /// will be considered empty in Role.Default context </param>
    bool IsEmpty(Role? role = null);

    /// <summary>
    /// Tries to to get the <see cref="PropertyDescriptor"/> associated with the specified name.
    /// </summary>
    /// <param name="name">Name of the property</param>
    /// <param name="descriptor">The associated <see cref="PropertyDescriptor"/>.</param>
    /// <returns><c>True</c> if successfull; otherwise <c>False</c>.</returns>
    bool TryGetItemProperty(string name, out PropertyDescriptor descriptor);

    #endregion
  }
}
