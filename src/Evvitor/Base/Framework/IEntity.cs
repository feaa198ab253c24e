using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evvitor.Base.Framework
{
    /// <summary>
    /// Base entity with origin identity, type and a per-entity custom data cache.
    /// </summary>
    public interface IEntity : IStorable
    {
        /// <summary>
        /// OriginApp and OriginKey identify the entity origin; release actions compare OriginKey to
        /// version pointers.
        /// </summary>
        string OriginApp { get; set; }

        string OriginKey { get; set; }

        /// <summary>
        /// Entity representing the release version of this entity.
        /// </summary>
        IEntity ReleaseVersionEntity { get; set; }

        /// <summary>
        /// Type string, also used to look up release cycle element settings.
        /// </summary>
        string Type { get; set; }

        /// <summary>
        /// Adds a custom data item to the buffered cache with the specified key and value.
        /// </summary>
        /// <param name="key">The key in the cache to add.</param>
        /// <param name="addValueFactory">A function for generating the value for the specified key to add.</param>
        /// <param name="updateValueFactory">A function for updating all values for the specified key in the cache.</param>
        /// <returns>The value of the <paramref name="key" /> parameter updated in the cache.</returns>
        /// <exception cref="System.ArgumentNullException">The <paramref name="key" /> parameter is null.</exception>
        /// <exception cref="System.ArgumentNullException">The <paramref name="addValueFactory" /> parameter is null.</exception>
        /// <exception cref="System.ArgumentNullException">The <paramref name="updateValueFactory" /> parameter is null.</exception>
        object AddOrUpdateCustomData(string key, Func<string, object> addValueFactory, Func<string, object, object> updateValueFactory);

        /// <summary>
        /// Gets the attribute.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="culture">The culture.</param>
        IAttribute GetAttribute(string type, CultureInfo culture);

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <param name="types">The types.</param>
        /// <param name="cultures">The cultures.</param>
        IEnumerable<IAttribute> GetAttributes(IEnumerable<string> types, IEnumerable<CultureInfo> cultures);

        /// <summary>
        /// Gets a custom data item from the buffered cache.
        /// </summary>
        /// <param name="key">The key in the cache to get.</param>
        /// <exception cref="System.ArgumentNullException">The <paramref name="key" /> parameter is null.</exception>
        object GetCustomData(string key);

        /// <summary>
        /// Gets a custom data item from the buffered cache or adds a memory-cached item if the key does not exist.
        /// </summary>
        /// <param name="key">The key in the cache to get or add.</param>
        /// <param name="valueFactory">A function for generating the value for the specified key in the case if it does not exist.</param>
        /// <exception cref="System.ArgumentNullException">The <paramref name="key" /> parameter is null.</exception>
        /// <exception cref="System.ArgumentNullException">The <paramref name="valueFactory" /> parameter is null.</exception>
        object GetOrAddCustomData(string key, Func<string, object> valueFactory);

        /// <summary>
        /// Removes a custom data item from the buffered cache.
        /// </summary>
        /// <param name="key">The key of the cached buffered custom data.</param>
        /// <exception cref="System.ArgumentNullException">The <paramref name="key"/> parameter is null.</exception>
        void RemoveCustomData(string key);
    }
}
