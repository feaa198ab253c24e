using System;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
	/// <summary>
	/// A connection item type together with the type of the item it connects (a CxnRef of a release
	/// cycle element type's CoronaLikeTypes). Two references are equal when both types are.
	/// </summary>
	public class CxnType : IEquatable<CxnType>
	{
		public CxnType()
		{
		}

		public CxnType(string connectionType, string connectedType)
		{
			ConnectionType = connectionType;
			ConnectedType = connectedType;
		}

		[XmlAttribute("ConnectedType")]
		public string ConnectedType { get; set; }

		[XmlAttribute("Key")]
		public string ConnectionType { get; set; }

		public bool Equals(CxnType other)
		{
			return other != null && string.Equals(ConnectionType, other.ConnectionType, StringComparison.Ordinal) && string.Equals(ConnectedType, other.ConnectedType, StringComparison.Ordinal);
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as CxnType);
		}

		public override int GetHashCode()
		{
			return ((ConnectionType?.GetHashCode() ?? 0) * 397) ^ (ConnectedType?.GetHashCode() ?? 0);
		}
	}
}
