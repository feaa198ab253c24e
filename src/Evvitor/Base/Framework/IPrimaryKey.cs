/*
 * A comparable, equatable key tied to a storage, which can load its stored object and write itself
 * as a key string.
 */
using System;

namespace Evvitor.Base.Framework
{
    public interface IPrimaryKey : IEquatable<IPrimaryKey>, IComparable<IPrimaryKey>, IComparable
    {
        IStorage Storage { get; }

        IStorable Load();

        string ToKeyString();
    }
}
