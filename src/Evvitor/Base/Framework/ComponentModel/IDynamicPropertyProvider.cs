/*
 * Reads and writes properties by string name at runtime, and reports changes through the inherited
 * INotifyPropertyChanged event.
 */
using System.ComponentModel;

namespace Evvitor.Base.Framework.ComponentModel
{
  public interface IDynamicPropertyProvider : INotifyPropertyChanged
  {
    object GetPropertyValue(string propertyName);

    void OnPropertyChanged(string propertyName);

    void SetPropertyValue(string propertyName, object value);
  }
}
