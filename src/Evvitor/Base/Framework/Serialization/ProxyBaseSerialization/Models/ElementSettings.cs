/*
 * Controls what Element resolves; as a struct its default has every flag false and every set null,
 * and each Element keeps its own copy.
 */
using System.Collections.Generic;

namespace Evvitor.Base.Framework.Serialization.ProxyBaseSerialization.Models
{
	public struct ElementSettings
	{
		public HashSet<string> Expand { get; set; }

		public bool IncludeRootPath { get; set; }

		public HashSet<int> Lcids { get; set; }

		public bool ResolveAttributes { get; set; }

		public bool ResolveChildren { get; set; }

		public bool ResolveContent { get; set; }

		public bool ResolveCreationId { get; set; }

		public bool ResolveRelated { get; set; }

		public HashSet<string> Select { get; set; }
	}
}
