using System;
using System.ComponentModel;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Annotates a property with an AttributeTypeRef.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class AttributeTypeAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AttributeTypeAttribute"/> class.
		/// </summary>
		/// <param name="attributeType">Type of the attribute.</param>
		public AttributeTypeAttribute(IAttributeType attributeType)
		{
			AttributeType = attributeType;
		}

		/// <summary>
		/// Gets the type of the attribute.
		/// </summary>
		/// <value>The type of the attribute.</value>
		public IAttributeType AttributeType
		{
			get;
			private set;
		}

		/// <summary>
		/// Finds the AttributeTypeRef on a property based on its name and type.
		/// </summary>
		/// <param name="d">A PropertyDescriptor.</param>
		/// <returns>The matching AttributeTypeRef.</returns>
		public static IAttributeType Find(PropertyDescriptor d)
		{
			AttributeTypeAttribute attr = null;
			// Returns the first AttributeTypeAttribute found. AllowMultiple is false, so at most
			// one exists per member.
			foreach(var a in d.Attributes)
			{
				if(a != null && a is AttributeTypeAttribute)
				{
					attr = (AttributeTypeAttribute)a;
					break;
				}
			}

			// Null both when the property has no attribute and when the attribute holds a null
			// type, so callers cannot tell these cases apart.
			if(attr == null || attr.AttributeType == null)
			{
				return null;
			}

			return attr.AttributeType;
		}
	}
}
