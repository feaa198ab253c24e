/*
 * Marks a class for XML serialization. The parameterless form reads without schema checks, and the
 * bool form passes validateSchema through to the DotNetFrameworkXmlSerializer this instance owns.
 */
using System;

namespace Evvitor.Base.Framework.Serialization
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	public sealed class DotNetFrameworkXmlSerializerAttribute : BaseSerializerAttribute
	{
		private ISerializer serializer;

		public DotNetFrameworkXmlSerializerAttribute()
		{
			this.serializer = new DotNetFrameworkXmlSerializer();
		}

		public DotNetFrameworkXmlSerializerAttribute(bool validateSchema)
		{
			this.serializer = new DotNetFrameworkXmlSerializer(validateSchema);
		}

		protected override ISerializer GetSerializer()
		{
			return this.serializer;
		}
	}
}
