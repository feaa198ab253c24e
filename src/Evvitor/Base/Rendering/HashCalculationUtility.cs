/*
 * Decides whether a diagram's layout must be recomputed by comparing a layout's current hash with
 * the hash stored in a diagram attribute, and later commits that hash. A mismatch found by
 * HasHashValueChanged is not written at once but held in a per-diagram custom-data dictionary
 * keyed by attribute type and culture LCID. UpdateStoredHashValue then takes that pending hash, or
 * computes one, writes it to the attribute and clears the pending entry.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.LayoutConfiguration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Logging;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Rendering
{
    public static class HashCalculationUtility
    {
        /// <summary>
        /// Custom-data key of the per-diagram dictionary that holds pending hashes between the
        /// check and the commit.
        /// </summary>
        private static string CUSTOM_DATA_KEY = "layoutHash";

        /// <summary>
        /// Is hash value of origin diagram changed.
        /// </summary>
        /// <param name="extension">The extension.</param>
        /// <param name="diagram">The diagram to be checked.</param>
        /// <param name="selection">The FacetViewSelection.</param>
        /// <param name="culture">The culture.</param>
        /// <param name="isInEditingMode">if set to <c>true</c> [is in editing mode].</param>
        /// <param name="layout">The layout.</param>
        /// <returns>
        /// <c>true</c> if changed, otherwise <c>false</c>.
        /// </returns>
        public static bool HasHashValueChanged(string extension, IDiagram diagram, FacetViewSelection selection, CultureInfo culture, bool isInEditingMode, Layout layout)
        {
            if (layout == null)
            {
                return true;
            }

            // The attribute type depends on layout key, editing mode and extension, so each
            // combination keeps its own stored hash per culture.
            var hashAttributeType = RenderingUtility.GetHashAttributeType(layout.Key, isInEditingMode, extension);
            var storedHashValue = diagram.GetAttributeValue<string>(hashAttributeType, culture);

            if (layout.IgnoreHash)
            {
                return true;
            }

            string calculatedHash;

            using (new PerformanceScope(0, "HasHashValueChanged.GetHash", isInEditingMode, diagram?.OriginKey))
            {
                calculatedHash = layout.GetHash(diagram, selection.Token);
            }

            // An empty hash can't be compared, so it counts as a change and nothing is stashed.
            if (string.IsNullOrWhiteSpace(calculatedHash))
            {
                return true;
            }

            if (calculatedHash != storedHashValue)
            {
                // The new hash only goes into custom data here; the attribute keeps the old value
                // until UpdateStoredHashValue commits it.
                SetHashValue(diagram, hashAttributeType, culture, calculatedHash);
                return true;
            }

            return false;
        }

        public static void UpdateStoredHashValue(
            IDiagram diagram,
            Layout layout,
            bool isInEditingMode,
            string extension,
            CultureInfo culture,
            ContextToken token)
        {
            if (!layout.IgnoreHash)
            {
                // For arrangement of view items the hash value shall be stored on the view item.
                diagram = (diagram as RenderDiagram)?.OriginalDiagram ?? diagram;
                var hashAttributeType = RenderingUtility.GetHashAttributeType(layout.Key, isInEditingMode, extension);
                var dataCustomKey = new Tuple<string, int>(hashAttributeType, culture.LCID);

                var dict = diagram.GetOrAddCustomData(CUSTOM_DATA_KEY, _ => new ConcurrentDictionary<Tuple<string, int>, string>()) as ConcurrentDictionary<Tuple<string, int>, string>;
                // Reuses a hash stashed by an earlier check under the same attribute type and
                // LCID; only when none exists is the layout hashed again.
                var data = dict.GetOrAdd(dataCustomKey, _ => layout.GetHash(diagram, token));

                diagram.SetAttributeValue(hashAttributeType, culture, data);
                // Dropping the entry after committing keeps a stale pending hash from being reused
                // by a later commit.
                dict.TryRemove(dataCustomKey);
            }
        }

        private static void SetHashValue(IDiagram diagram, string hashAttributeType, CultureInfo culture, string calculatedHash)
        {
            var data = diagram.GetOrAddCustomData(CUSTOM_DATA_KEY, _ => new ConcurrentDictionary<Tuple<string, int>, string>()) as ConcurrentDictionary<Tuple<string, int>, string>;

            var dataCustomKey = new Tuple<string, int>(hashAttributeType, culture.LCID);
            // A repeated check replaces any earlier pending value for the same key.
            data.AddOrUpdate(dataCustomKey, calculatedHash, (_, __) => calculatedHash);
        }
    }
}
