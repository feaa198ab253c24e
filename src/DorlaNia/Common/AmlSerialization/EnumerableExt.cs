/*
 * Wraps one value as a lazy one-element sequence, e.g. 5.Yield() gives { 5 }.
 */
namespace DorlaNia.Common.AmlSerialization
{
    public static class EnumerableExt 
    {
        public static System.Collections.Generic.IEnumerable<T> Yield<T>(this T item) 
        {
            yield return item;
        }
    }
}
