using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// Represents an attribute (type) that is used to add "pointers" to the
	/// reachable objects in outgoing links.
	/// </summary>
	public class LinkAttribute : IFilters, IRoleFilters
	{

		/// <summary>
		/// Gets or sets the non-personalized filters that will be
		/// applied to the element set. These filters can filter on attributes
		/// but not on relationship endpoints.
		/// </summary>
		[XmlArray(nameof(Filters), Order = 0)]
		[XmlArrayItem("Filter")]
		public HashSet<Filter> Filters { get; set; }

		/// <summary>
		/// Gets or sets the ID of the relationship attribute.
		/// </summary>
		[XmlAttribute(nameof(Key))]
		public string Key { get; set; }

		/// <summary>
		/// Gets or sets the personalized filters that will be
		/// applied to the element set. These filters can filter on attributes
		/// but not on relationship endpoints.
		/// </summary>
		[XmlArray(nameof(RoleFilters), Order = 1)]
		[XmlArrayItem("RoleFilter")]
		public SyncableLinkedList<RoleFilter> RoleFilters { get; set; }

		/// <summary>
		/// Explicit implementations expose the concrete collections through the read-only
		/// interfaces without a second property for XmlSerializer to write.
		/// </summary>
		IEnumerable<Filter> IFilters.Filters => Filters;

		IEnumerable<RoleFilter> IRoleFilters.RoleFilters => RoleFilters;

		/// <summary>
		/// A new value is made per instance, including each deserialized one, so it distinguishes
		/// objects in memory but is not stable across loads.
		/// </summary>
		public Guid InstanceId { get; } = Guid.NewGuid();
	}
}
