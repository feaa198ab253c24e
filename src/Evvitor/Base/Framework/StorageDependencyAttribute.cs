using System;

namespace Evvitor.Base.Framework
{

	/// <summary>
	/// Marks a property that returns a collection.
	/// The <seealso cref="Framework.IStorable"/> instances that are returned by this collection are treated as dependencies of the storable owning
	/// the collection. When load or saving that storable the framework will also load/save these dependencies,
	/// and when closing the current storage the framework will close these dependencies, too.
	/// </summary>
	/// <example>
	/// [StorageDependency]
	/// public child[] Childs {  get { return GetRelatedStorables&lt;child&gt;(); } }
	/// </example>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class StorageDependencyAttribute : Attribute
	{
		/// <summary>
		/// Marker only; the attribute carries no settings.
		/// </summary>
		public StorageDependencyAttribute() { }
	}
}
