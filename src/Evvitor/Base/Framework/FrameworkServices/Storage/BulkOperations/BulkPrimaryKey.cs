using Evvitor.Base.Framework.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    /// <summary>
    ///   Implements an origin model import primary key
    /// </summary>
    /// <remarks>
    /// <para>
    ///   This primary key implementation can be used for any source that is using a 
    ///   CSV based format for import - which is quite common. Each entity can have
    ///   multiple origin columns that need to be combined to acquire a unique primary
    ///   key to identiy the respective entity. A distiction of the type of the entity
    ///   itselfed is also a requirement - which is done using an numeric index.
    ///   In total this primary key groups related entities in grops that are identified
    ///   by the numeric index and allows parameterization using individual provided values.
    ///   This implementation assumes that keys are unique and thus enables a more lightweight
    ///   primary key per entity.
    /// </para>
    /// </remarks>
    [DebuggerDisplay("{DebugerDisplay,nq}")]
    public class BulkPrimaryKey : IPrimaryKey
    {
        /// <summary>
        ///   Additional key values used to create a unique key
        /// </summary>
        private readonly List<object> _addKeyValues;

        /// <summary>
        ///   Initializes a new instance of the <see cref="BulkPrimaryKey"/> class.
        /// </summary>
        /// <param name="bulkData">The bulk origin data reference used to address storage</param>
        /// <param name="storable">Associated storable description</param>
        /// <param name="keyIndex">Key group index</param>
        /// <param name="addKeyValues">Additional key values to create a unique key</param>
        public BulkPrimaryKey(BulkData bulkData, BulkStorable storable, Int32 keyIndex, params Object[] addKeyValues)
        {
            // Both the data reference and the storable are required, because this constructor
            // registers the key with the storage.
            if (bulkData == null)
            {
                throw new ParameterException("bulkData", ".ctor");
            }

            if (storable == null)
            {
                throw new ParameterException("storable", ".ctor");
            }

            if (addKeyValues == null)
            {
                throw new ParameterException("addKeyValues", ".ctor");
            }

            // Group index and values are fixed after construction, so equality and hash code stay
            // stable while the key is used in a dictionary.
            this.KeyIndex = keyIndex;
            // The values are copied into a new list, so later changes to the caller's array do not
            // alter this key's equality or hash code.
            this._addKeyValues = new List<object>(addKeyValues);
            this.BulkData = bulkData;

            // Registers this key in the storage's key-to-storable map. An existing entry under an
            // equal key is replaced, so the storable registered last for the same group index and
            // values wins.
            this.BulkData.StorableByPrimaryKey.AddOrUpdate(
                this,
                storable,
                (k, v) =>
                {
                    return storable;
                }); // attach storeble to cross reference
        }

        /// <summary>
        ///   Initializes a new instance of the <see cref="BulkPrimaryKey"/> class.
        /// </summary>
        /// <param name="bulkData">The bulk origin data reference used to address storage</param>
        /// <param name="keyIndex">Key group index</param>
        /// <param name="addKeyValues">Additional key values to create a unique key</param>
        public BulkPrimaryKey(BulkData bulkData, Int32 keyIndex, params Object[] addKeyValues)
        {
            if (bulkData == null)
            {
                throw new ParameterException("bulkData", ".ctor");
            }

            if (addKeyValues == null)
            {
                throw new ParameterException("addKeyValues", ".ctor");
            }

            // This constructor registers nothing. It builds a lookup key that matches a registered
            // key by value, as used for Load.
            this.KeyIndex = keyIndex;
            this._addKeyValues = new List<object>(addKeyValues);
            this.BulkData = bulkData;
        }

        /// <summary>
        ///   Gets the bulk data reference
        /// </summary>
        public BulkData BulkData { get; private set; }

        /// <summary>
        ///   Gets the group index relevant for key comparison
        /// </summary>
        public Int32 KeyIndex { get; }

        /// <summary>
        ///   Gets the storage instance associated with the primary key
        /// </summary>
        public IStorage Storage
        {
            get
            {
                return this.BulkData;
            }
        }

        /// <summary>
        ///   Compares the current instance with another object of the same type and returns an integer
        ///   that indicates whether the current instance precedes, follows, or occurs in the same position
        ///   in the sort order as the other object.
        /// </summary>
        public int CompareTo(IPrimaryKey other)
        {
            return this.CompareToBulkKey(other as BulkPrimaryKey); // returns -1, if not comparable
        }

        /// <summary>
        ///     This functionality returns a comparison between two object with a fallback for cross
        ///     typ object
        /// </summary>
        /// <param name="obj">object to compare with</param>
        /// <returns>comparison result</returns>
        public int CompareTo(Object obj)
        {
            return this.CompareToBulkKey(obj as BulkPrimaryKey);
        }

        /// <summary>
        ///   Indicates whether the current object is equal to another object of the same type.
        /// </summary>
        public bool Equals(IPrimaryKey other)
        {
            // Any key that is not a BulkPrimaryKey, including null, is never equal.
            if (other is BulkPrimaryKey == false)
            {
                return false;
            }
            var o = (BulkPrimaryKey)other;

            if (this.KeyIndex != o.KeyIndex)
            {
                return false;
            }

            if (this._addKeyValues.Count != o._addKeyValues.Count)
            {
                return false;
            }

            for (var i = 0; i < this._addKeyValues.Count; i++)
            {
                // A null value compares as the empty string, so null and "" in the same position
                // make two keys equal. Values use their own Equals, so the int 1 and the string
                // "1" are not equal.
                if ((this._addKeyValues[i] ?? String.Empty).Equals(o._addKeyValues[i] ?? String.Empty) == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///  Determines whether the specified object is equal to the current object.
        /// Uses a two step approach for comparison - using element count and then
        /// all keys in given order not using a sophisticated comparison with an expensive
        /// string representation that would need to be calculated first.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj is BulkPrimaryKey == false)
            {
                return false;
            }
            var o = (BulkPrimaryKey)obj;

            if (this.KeyIndex != o.KeyIndex)
            {
                return false;
            }

            if (this._addKeyValues.Count != o._addKeyValues.Count)
            {
                return false;
            }

            for (var i = 0; i < this._addKeyValues.Count; i++)
            {
                if ((this._addKeyValues[i] ?? String.Empty).Equals(o._addKeyValues[i] ?? String.Empty) == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a string director hash code
        /// </summary>
        public override Int32 GetHashCode()
        {
            var h = 0;
            foreach (var e in this._addKeyValues)
            {
                // The shift binds tighter than the XOR, so the running hash is shifted left by one
                // before each value's hash is mixed in. Null hashes as the empty string, which
                // keeps this consistent with Equals.
                h = h << 1 ^ (e != null ? e : String.Empty).GetHashCode();
            }
            // The group index sits in the low bits and the value hash is shifted left by 20.
            // Example: index 3 with one value whose hash is 5 gives h = 5 and a result of 3 + (5
            // << 20) = 5242883.
            return this.KeyIndex + (h << 20);
        }

        public IStorable Load()
        {
            BulkStorable storable = null;
            // Returns null when no storable was registered under an equal key.
            if (!this.BulkData.StorableByPrimaryKey.TryGetValue(this, out storable))
            {
                return null;
            }
            return storable;
        }

        public string ToKeyString()
        {
            // Null values print as empty, so index 2 with the values "A", null and 7 gives
            // "BulkImport::I2__A____7".
            return $@"BulkImport::I{this.KeyIndex}__{string.Join("__", this._addKeyValues.Select(e => e != null ? e : String.Empty))}";
        }

        /// <summary>
        ///     Implements the optimized comparison semantic for this primary key
        /// </summary>
        /// <param name="otherKey">other key to compare with</param>
        /// <returns>comparison result</returns>
        private Int32 CompareToBulkKey(BulkPrimaryKey otherKey)
        {
            if (otherKey != null)
            {
                // Keys order by group index first, so all keys of one group sort together.
                if (this.KeyIndex != otherKey.KeyIndex)
                {
                    return this.KeyIndex.CompareTo(otherKey.KeyIndex);
                }

                // Within a group, order follows the key string through string.CompareTo, which is
                // culture-sensitive.
                return this.ToKeyString().CompareTo(otherKey.ToKeyString());
            }
            // When the other key is null or not a bulk key, this key is reported as preceding it.
            return -1;
        }

        /// <summary>
        ///   Gets the debug display.
        /// </summary>
        /// <value>The debug display.</value>
        private string DebugerDisplay
        {
            get
            {
                return ToKeyString();
            }
        }
    }
}
