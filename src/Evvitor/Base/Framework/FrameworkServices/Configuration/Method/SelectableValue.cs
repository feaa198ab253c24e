/*
 * A method entry that names a selectable value, with an optional attribute symbol name and
 * thumbnail. AfterSerialization resolves the symbol name against the method's attribute symbols.
 * Equality, hashing and ToString all rest on Name, so an instance also equals a plain string with
 * the same name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Method
{
	[TypeConverter(typeof(SelectableValueConverter))]
	public sealed class SelectableValue : MethodEntry, ISelectableValue, IEquatable<ISelectableValue>, IThumbnail
	{
		[XmlAttribute]
		[DefaultValue(null)]
		public string AttributeSymbol
		{
			get;
			set;
		}

		public override string DefaultTextKey
		{
			get
			{
				return string.Format("ValueType.{0}", Name);
			}
		}

		[XmlIgnore]
		public IAttributeSymbol Symbol
		{
			get;
			private set;
		}

		[XmlElement("Thumbnail")]
		[DefaultValue(null)]
		public string Thumbnail
		{
			get;
			set;
		}

		/// <summary>
		/// Symbol stays null when AttributeSymbol is null or when no symbol has that name. Names
		/// are compared with ordinal, case-sensitive ==.
		/// </summary>
		public void AfterSerialization(Method method)
		{
			if (AttributeSymbol != null)
			{
				Symbol = method.AttributeSymbols.Values.FirstOrDefault(s => s.Name == AttributeSymbol);
			}
		}

		public bool Equals(ISelectableValue other)
		{
			if (other == null)
			{
				return false;
			}
			// Compares only Name, case-sensitively. A null Name on this instance throws here.
			return Name.Equals(other.Name);
		}

		public override bool Equals(object obj)
		{
			if (obj is ISelectableValue)
			{
				return Equals((ISelectableValue)obj);
			}
			// Equality with a string works only one way: the string itself does not equal this
			// object.
			if (obj is string)
			{
				return Name.Equals((string)obj);
			}
			return base.Equals(obj);
		}

		/// <summary>
		/// Hashes only Name, in line with Equals, so values with the same name end up in the same
		/// bucket.
		/// </summary>
		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}

		public override string ToString()
		{
			return Name;
		}
	}
}
