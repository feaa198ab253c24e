/*
 * Wraps a primary key from the underlying storage so it belongs to the application-layer storage.
 * Equality, ordering, hashing and key strings defer to OriginPrimaryKey, while Load and Storage go
 * through the wrapping storage. Instances come only from Get, which caches one proxy per origin
 * key.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    [ DebuggerDisplay( "{OriginPrimaryKey}" ) ]
    internal class PrimaryKeyProxy : IPrimaryKey, IEquatable<PrimaryKeyProxy>, IComparable<PrimaryKeyProxy>
    {
        private ApplicationLayerStorage _storage;
        private PrimaryKeyProxy( ApplicationLayerStorage storage, IPrimaryKey primaryKey )
        {
            _storage = storage;
            OriginPrimaryKey = primaryKey;
        }

        public IStorage Storage => _storage;

        internal IPrimaryKey OriginPrimaryKey { get; }

        public int CompareTo( IPrimaryKey other )
        {
            // A proxy argument is unwrapped, so comparing with a proxy or with its origin key
            // gives the same result.
            return ( other is PrimaryKeyProxy ) ? OriginPrimaryKey.CompareTo( ( ( ( PrimaryKeyProxy )other ).OriginPrimaryKey ) ) : OriginPrimaryKey.CompareTo( other );
        }

        public int CompareTo( object obj )
        {
            return ( obj is PrimaryKeyProxy ) ? OriginPrimaryKey.CompareTo( ( ( PrimaryKeyProxy )obj ).OriginPrimaryKey ) : OriginPrimaryKey.CompareTo( obj );
        }

        public int CompareTo( PrimaryKeyProxy other ) {
            // A null proxy sorts before this one.
            return other == null ? 1 : OriginPrimaryKey.CompareTo( other.OriginPrimaryKey );
        }
        
        public bool Equals( IPrimaryKey other )
        {
            // Equality likewise unwraps, so a proxy equals the origin key it wraps.
            return ( other is PrimaryKeyProxy ) ? OriginPrimaryKey.Equals( ( other as PrimaryKeyProxy ).OriginPrimaryKey ) : OriginPrimaryKey.Equals( other );
        }

        public override bool Equals( object obj )
        {
            return ( obj is IPrimaryKey ) ? Equals( obj as IPrimaryKey ) : false;
        }

        public bool Equals( PrimaryKeyProxy other )
        {
            return other == null ? false : OriginPrimaryKey.Equals( other.OriginPrimaryKey );
        }

        public override int GetHashCode() {
            // Matches the origin key's hash, keeping hashing consistent with the unwrapping
            // Equals.
            return OriginPrimaryKey.GetHashCode();
        }

        public IStorable Load()
        {
            // Loads through the application-layer storage with this proxy as key, rather than
            // through the origin key's Load.
            return _storage.Load( this );
        }

        public string ToKeyString()
        {
            return OriginPrimaryKey.ToKeyString();
        }

        internal static PrimaryKeyProxy Get( ApplicationLayerStorage storage, IPrimaryKey key )
        {
            // An existing proxy is returned as is, so keys are never wrapped twice; other keys get
            // one cached proxy each in the storage's mapping.
            if ( key is PrimaryKeyProxy ) return (PrimaryKeyProxy)key;

            return storage.PrimaryKeyProxyMapping.GetOrAdd( key, k => new PrimaryKeyProxy( storage, k ) );
        }
    }
}
