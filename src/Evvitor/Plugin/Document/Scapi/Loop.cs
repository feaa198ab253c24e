/*
 * Wraps a sequence as a block whose SkipContent flag also marks the end of iteration, and keeps a
 * start position and reference name.
 */
using System;
using System.Collections;

namespace Evvitor.Plugin.Document.Scapi
{
    internal sealed class Loop : Block, IEnumerator
    {
        internal Loop(int startPosition, bool skipContent, string referenceName, IEnumerable elements, int sequenceCount)
            : base(skipContent, sequenceCount)
        {
            this.StartPosition = startPosition;
            this.ReferenceName = referenceName;
            this._backing = elements.GetEnumerator();
        }

        internal string ReferenceName { get; }
        internal int StartPosition { get; }
        public object Current => _backing.Current;
        public bool MoveNext()
        {
            if(!base.SkipContent)
            {
                // Exhaustion sets SkipContent for good. A loop created with skipContent true never
                // advances, and later calls return false without touching the enumerator.
                base.SkipContent = !_backing.MoveNext();
            }
            return !SkipContent;
        }
        public void Reset() => throw new NotSupportedException();

        private readonly IEnumerator _backing;
    }
}
