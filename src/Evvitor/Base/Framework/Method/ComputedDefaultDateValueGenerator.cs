using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Method
{
	/// <summary>
	/// Defines a generator for a default date value.
	/// </summary>
	/// <remarks>
	/// The value will compute from now and by the span given by the <see cref="Timespan"/> property.
	/// </remarks>
	public class ComputedDefaultDateValueGenerator : DefaultValueGenerator
	{
		/// <summary>
		/// Stores the calculated value from <see cref="Value"/>.
		/// </summary>
		private TimeSpan? _timespan;

		/// <summary>
		/// Gets or sets span of the time to adjust the default value with.
		/// </summary>
		/// <value>The time span.</value>
		[XmlAttribute]
		public string Timespan
		{
			// The offset text is stored in the base Value field, so serializing writes the
			// Timespan attribute back unchanged.
			get => base.Value;
			set
			{
				base.Value = value;
				// Null is parsed as "0", a zero span. Unparseable text leaves the span null, which
				// the getter also treats as zero, so a bad value silently yields today's date.
				_timespan = TimeSpan.TryParse(value ?? "0", CultureInfo.InvariantCulture, out TimeSpan result) ? (TimeSpan?)result : null;
			}
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <value>The value made up from now plus <see cref="Timespan"/>.</value>
		/// <remarks>
		/// Other bases only return shadows, this returns a computed data value.
		/// </remarks>
		[XmlIgnore]
		public override string Value
		{
			// Recomputed on every read from the local clock; for example a Timespan of "7" days
			// read on 2024-03-01 gives "2024-03-08". Time-of-day parts can move the date past
			// midnight.
			get => DateTime
				.Now
				.Add(_timespan ?? TimeSpan.FromDays(0))
				.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			// Writes are discarded so the computed date cannot be overwritten; Timespan is the
			// only input.
			set
			{
				// nop
			}
		}
	}
}
