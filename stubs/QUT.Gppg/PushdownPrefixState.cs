// Stands in for PushdownPrefixState<T> of the Gardens Point Parser Generator runtime (QUT.Gppg): the parser's
// value and location stacks, which the generated semantic actions index from the bottom ([Depth - n]).
using System.Collections.Generic;

namespace QUT.Gppg
{
    public class PushdownPrefixState<T>
    {
        private readonly List<T> _items = new List<T>();

        public T this[int index] => _items[index];

        public int Depth => _items.Count;

        internal void Push(T value) => _items.Add(value);

        internal T Pop()
        {
            var top = _items[_items.Count - 1];
            _items.RemoveAt(_items.Count - 1);
            return top;
        }

        internal T TopElement() => _items[_items.Count - 1];

        internal void Clear() => _items.Clear();
    }
}
