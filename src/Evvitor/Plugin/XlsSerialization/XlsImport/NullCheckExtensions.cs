using System;

namespace Evvitor.Plugin.XlsSerialization.XlsImport
{
	/// <summary>
	/// Asserts that a value the import relies on is present.
	/// </summary>
	internal static class NullCheckExtensions
	{
		/// <summary>
		/// Returns the value itself; a missing value ends the cell's import with an exception rather
		/// than a later NullReferenceException.
		/// </summary>
		public static T NotNull<T>(this T value) where T : class
		{
			if (value == null)
			{
				throw new ArgumentNullException(nameof(value), string.Format("A value of type {0} is required here.", typeof(T).Name));
			}

			return value;
		}
	}
}
