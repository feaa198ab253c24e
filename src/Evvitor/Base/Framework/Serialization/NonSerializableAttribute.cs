/*
 * Marker attribute for classes; it carries no data or behaviour of its own.
 */
using System;

#nullable disable

namespace Evvitor.Base.Framework.Serialization
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class NonSerializableAttribute : Attribute
	{
	}
}
