/*
 * Integer detail item with optional lower and upper limits. Nullable backing fields record whether
 * each limit was given.
 */
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes
{
	public class Integer : DetailItemBase
	{
		private int? _lowerLimit;
		private int? _upperLimit;

		[XmlAttribute]
		public int LowerLimit
		{
			get
			{
				return _lowerLimit.Value;
			}
			set
			{
				_lowerLimit = value;
			}
		}

		/// <summary>
		/// XmlSerializer checks this Specified property and leaves out LowerLimit when it is unset.
		/// That also keeps it from calling the getter, which throws on an empty value.
		/// </summary>
		[XmlIgnore]
		public bool LowerLimitSpecified
		{
			get
			{
				return _lowerLimit.HasValue;
			}
		}

		[XmlAttribute]
		public int UpperLimit
		{
			get
			{
				return _upperLimit.Value;
			}
			set
			{
				_upperLimit = value;
			}
		}

		/// <summary>
		/// Works the same way for UpperLimit: the getter throws when no value was read or set.
		/// </summary>
		[XmlIgnore]
		public bool UpperLimitSpecified
		{
			get
			{
				return _upperLimit.HasValue;
			}
		}
	}
}
