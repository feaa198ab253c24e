/*
 * Abstract base that keeps connection settings in a case-insensitive key/value map and exposes
 * them as a connection string with change notification. Subclasses read and write typed settings
 * through GetValue and SetValue, naming the property by a lambda whose lower-cased member name is
 * the default key. Reading a missing key writes the default back, so the string gains that entry
 * on the first read. The encrypted variants store non-empty values encrypted and decrypt them on
 * read. Each typed change notifies both the property and ConnectionString.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Evvitor.Base.Framework
{
	public abstract class StorageConnectionStringBuilder : NotifyPropertyChangedBase
	{
		/// <summary>
		/// Replaced as a whole, not merged, when ConnectionString is assigned.
		/// </summary>
		private IDictionary<string, string> _properties;

		public StorageConnectionStringBuilder()
		{
			this._properties = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
		}

		[Browsable(false)]
		public ReadOnlyDictionary<string, string> ConnectionDetails => new ReadOnlyDictionary<string, string>(_properties);

		[Browsable(false)]
		public string ConnectionString
		{
			get
			{
				return _properties.BuildConnectionString();
			}
			set
			{
				// Assigning replaces every setting and raises a single notification with an empty
				// name, which by INotifyPropertyChanged convention means all properties changed.
				_properties = value.ParseConnectionString();
				base.OnPropertyChanged(string.Empty);
			}
		}

		[Browsable(false)]
		public virtual bool IsValid => true;

		[Browsable(false)]
		public virtual bool ShowCategories => false;

		
		/// <summary>
		/// Returns null for a null or missing key. Setting ignores a null key, otherwise adds or
		/// overwrites the entry, and raises no notification.
		/// </summary>
		public string this[string property]
		{
			get
			{
				return property != null && _properties.ContainsKey(property) ? _properties[property] : null;
			}
			set
			{
				if (property != null)
				{
					if (_properties.ContainsKey(property))
					{
						_properties[property] = value;
					}
					else
					{
						_properties.Add(property, value);
					}
				}
			}
		}
		
		protected string GetEncryptedValue(Expression<Func<string>> getPropertyMethod, string connectionStringKey = null, string defaultValue = null)
		{
			// A missing key makes GetValue store and return defaultValue, so the branch below runs
			// only when the result is null.
			var value = GetValue(getPropertyMethod, connectionStringKey, defaultValue);
			if (value == null)
			{
				SetValueEncrypted(getPropertyMethod, defaultValue, connectionStringKey); // create
				value = defaultValue;
			}

			// Non-empty values go through TryDecrypt; null and empty values are returned
			// unchanged.
			return string.IsNullOrEmpty(value) ? value : value.TryDecrypt();
		}
		
		protected TValue GetValue<TValue>(Expression<Func<TValue>> getPropertyMethod, string connectionStringKey = null, TValue defaultValue = default(TValue))
		{
			// The lambda body must be a member access such as () => Server, or this cast throws
			// InvalidCastException. The key then defaults to the lower-cased member name,
			// "server".
			var memberExpr = (MemberExpression)getPropertyMethod.Body;
			var propertyName = memberExpr.Member.Name.ToLowerInvariant();
			connectionStringKey = connectionStringKey ?? propertyName;

			var toReturn = this[connectionStringKey];
			if (toReturn == null)
			{
				// A missing key is written with the default through SetValue, which also raises
				// change notifications.
				SetValue(getPropertyMethod, defaultValue, connectionStringKey); // create
			}
			// Stored text is converted with Convert.ChangeType under the current culture; for
			// example "1433" becomes the int 1433.
			return toReturn == null ? defaultValue : (TValue)Convert.ChangeType(toReturn, typeof(TValue));
		}
		
		protected void SetValue<TValue>(Expression<Func<TValue>> getPropertyMethod, TValue value, string connectionStringKey = null)
		{
			var memberExpr = (MemberExpression)getPropertyMethod.Body;
			var propertyName = memberExpr.Member.Name.ToLowerInvariant();
			connectionStringKey = connectionStringKey ?? propertyName;

			// Convert.ChangeType turns a null value into a null string, so a null default is
			// stored as a null entry.
			var str = (string)Convert.ChangeType(value, typeof(string));
			// Notification fires only when the key is new or its text differs; setting 1433 when
			// "1433" is stored does nothing.
			if (!_properties.ContainsKey(connectionStringKey) || !Equals(this[connectionStringKey], str))
			{
				this[connectionStringKey] = str;
				OnPropertyChanged(propertyName);
			}
		}
		
		protected void SetValueEncrypted(Expression<Func<string>> getPropertyMethod, string value, string connectionStringKey = null)
		{
			// Null and empty values are stored as they are; others are encrypted first, so
			// SetValue compares against the encrypted text.
			SetValue(getPropertyMethod, string.IsNullOrEmpty(value) ? value : value.ToEncrypted(), connectionStringKey);
		}

		/// <summary>
		/// Every typed change also announces ConnectionString, because that text is rebuilt from
		/// the dictionary on each read.
		/// </summary>
		private void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);
			base.OnPropertyChanged(nameof(ConnectionString));
		}
	}
}
