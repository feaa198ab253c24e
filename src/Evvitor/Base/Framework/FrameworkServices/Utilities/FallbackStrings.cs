/*
 * Strings that fall back to a second Strings, obtained from a getter that is invoked anew on every
 * call, whenever its own entries lack a key. Its own entries always win over the fallback's. A
 * null getter or a null fallback simply means there is no fallback.
 */
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	public class FallbackStrings : Strings
	{
		private readonly Func<Strings> _fallbackGetter;

		public FallbackStrings(Func<Strings> fallbackGetter)
		{
			this._fallbackGetter = fallbackGetter;
		}

		public override IEnumerable<Entry> GetAllTexts()
		{
			// Own texts come first, so on a duplicate key, ToLookup followed by First keeps the
			// own entry.
			return base
				.GetAllTexts()
				.Concat(_fallbackGetter?.Invoke()?.GetAllTexts() ?? Enumerable.Empty<Entry>())
				.ToLookup(e => e.Key)
				.Select(e => e.First());
		}

		/// <inheritdoc />
		public override IEnumerable<Entry> GetAllTexts(TextQuality quality)
		{
			return base
				.GetAllTexts(quality)
				.Concat(_fallbackGetter?.Invoke()?.GetAllTexts(quality) ?? Enumerable.Empty<Entry>())
				.ToLookup(e => e.Key)
				.Select(e => e.First());
		}

		/// <inheritdoc />
		public override TextQuality GetQuality(string key)
		{
			if (!AllStrings.ContainsKey(key))
			{
				// Unknown is the answer when neither source yields a quality.
				return _fallbackGetter?.Invoke()?.GetQuality(key) ?? TextQuality.Unknown;
			}
			return base.GetQuality(key);
		}

		public override string Localize(string key)
		{
			// The own lookup is asked with a null default so that a null result reaches the
			// fallback; the key itself is the last resort.
			return base.Localize(key, null) ?? _fallbackGetter?.Invoke()?.Localize(key) ?? key;
		}

		public override string Localize(string key, string defaultValue)
		{
			return base.Localize(key, null) ?? _fallbackGetter?.Invoke()?.Localize(key, defaultValue) ?? defaultValue;
		}

		public override bool Rename(string key, string value)
		{
			if (base.Rename(key, value)) return true;

			// A key known only to the fallback is added to own strings with Unknown quality. A key
			// unknown to both gives false.
			return (_fallbackGetter?.Invoke()?.AllStrings.ContainsKey(key) ?? false) && base.TryAddString(key, value, TextQuality.Unknown);
		}
	}
}
