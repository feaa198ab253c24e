/*
 * Base class that raises INotifyPropertyChanged events for derived objects. Notify always raises
 * the event for a non-blank name and then runs an optional callback. SetAndNotifyIfChanged stores
 * the new value and raises the event only when the value differs or isChanged forces it; the
 * callback receives the old value before the event fires.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Evvitor.Base.Framework.Exceptions;

namespace Evvitor.Base.Framework.Utilities
{
	public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public void OnPropertyChanged(string propertyName)
		{
			// A null name becomes an empty string, which by INotifyPropertyChanged convention
			// means all properties changed.
			var e = new PropertyChangedEventArgs(propertyName ?? string.Empty);
			PropertyChanged?.Invoke(this, e);
		}

		protected void Notify(string propertyName, Action action = null)
		{
			if (string.IsNullOrWhiteSpace(propertyName))
			{
				throw new ParameterException(propertyName, "Notify");
			}

			OnPropertyChanged(propertyName);

			action?.Invoke();
		}

		protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
		{
		}

		protected bool SetAndNotifyIfChanged<TReturn>(string propertyName, ref TReturn backingField, TReturn value, Action<TReturn> action=null, Func<TReturn, bool> isChanged=null)
		{
			if (string.IsNullOrWhiteSpace(propertyName))
			{
				throw new ParameterException(propertyName, "SetAndNotifyIfChanged");
			}

			// If isChanged returns true for the new value, the update and the event happen even
			// when the value equals the old one.
			if((isChanged == null || !isChanged(value)) && EqualityComparer<TReturn>.Default.Equals(backingField, value))
			{
				return false;
			}

			TReturn old = backingField;
			backingField = value;
			action?.Invoke(old);
			OnPropertyChanged(propertyName);
			return true;
		}
	}
}
