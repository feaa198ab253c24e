/// <summary>
/// Hashes a string in FNV-1a style, one UTF-16 char per step, with wrapping multiplication; null
/// gives 0.
/// </summary>
internal sealed class StringHash {
	internal static uint ComputeStringHash(string s) {
		uint hash = 0;

		if (s != null) {
			hash = 2166136261;

			for (var i = 0; i < s.Length; i++){
				hash = (s[i] ^ hash) * 16777619;
			}
		}

		return hash;
	}
}
