/*
 * Marks a class for binary serialization; each attribute instance owns its own BinarySerializer
 * and hands it out from GetSerializer.
 */
using System;

namespace Evvitor.Base.Framework.Serialization
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	public sealed class BinarySerializerAttribute : BaseSerializerAttribute
	{
		private ISerializer serializer;

		public BinarySerializerAttribute()
		{
			this.serializer = new BinarySerializer();
		}

		protected override ISerializer GetSerializer()
		{
			return this.serializer;
		}
	}
}
