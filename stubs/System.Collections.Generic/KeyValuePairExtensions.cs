// Stands in for KeyValuePair<TKey, TValue>.Deconstruct of .NET Core 2.0+, which .NET Framework 4.8 lacks: the code
// takes dictionary entries apart in foreach ((var key, var value) in dictionary) loops.
namespace System.Collections.Generic
{
    public static class KeyValuePairExtensions
    {
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
