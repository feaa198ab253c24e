namespace Evvitor.Base.RegularExpressions;

using System;
using System.Text.RegularExpressions;

/// <summary>
/// Reads a DbStorage key string back: "DbStorage::IItem::{guid}" for an entity, where the
/// Storable group is the storable type and the Key group captures the entity key, and
/// "DbStorage::DbAttribute::{guid}:{lcid}:{type}:{entity type name}" for an attribute, where the
/// Key group captures the entity key, the LCID and the attribute type in that order.
/// </summary>
public class DbStorageKeyStringRegex : Regex
{
    public DbStorageKeyStringRegex()
        : base("^DbStorage::(?<Storable>[^:]+)::(?<Key>[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})(?::(?<Key>-?[0-9]+):(?<Key>.*):[^:]*)?$",
               RegexOptions.None,
               Regex.InfiniteMatchTimeout)
    {
        // The whole match plus the Storable and Key groups.
        this.capsize = 3;
    }

    public DbStorageKeyStringRegex(TimeSpan matchTimeout)
        : this()
    {
        // Must run before the assignment so an invalid timeout never gets stored.
        ValidateMatchTimeout(matchTimeout);
        this.internalMatchTimeout = matchTimeout;
    }
}
