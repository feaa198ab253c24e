/*
 * Keeps a many-to-many relation between entity keys as two mirrored indexes, so either side can be
 * looked up directly. Add and Remove update both indexes. RemoveAll clears an entity from both
 * directions, including from the set of every partner it is linked with. Type-filtered queries ask
 * the DbStorage whether each key belongs to one of the given types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Plugin.DatabaseStorage.SupportingTypes
{
    public class BaseRelationManager
    {
        #region Fields

        /// <summary>
        /// Maps each source to the set of targets it points at; _targets holds the reverse map from
        /// each target to its sources.
        /// </summary>
        private readonly ThreadsafeDictionary<Guid, ConcurrentHashSet<Guid>> _sources =
            new ThreadsafeDictionary<Guid, ConcurrentHashSet<Guid>>();

        private readonly DbStorage _storage;

        private readonly ThreadsafeDictionary<Guid, ConcurrentHashSet<Guid>> _targets =
            new ThreadsafeDictionary<Guid, ConcurrentHashSet<Guid>>();

        #endregion

        #region Construction

        public BaseRelationManager(DbStorage storage)
        {
            _storage = storage;
        }

        #endregion

        #region API

        public bool Add(Guid source, Guid target)
        {
            // The update delegate returns the existing set, so a set is only created when the key
            // is new and an existing one is never replaced.
            _targets.AddOrUpdate(target, new ConcurrentHashSet<Guid>(), (g, s) => s);
            bool added = _targets[target].Add(source);
            _sources.AddOrUpdate(source, new ConcurrentHashSet<Guid>(), (g, s) => s);
            added |= _sources[source].Add(target);
            // True if either index gained the pair; adding (a, b) a second time returns false.
            return added;
        }

        public IEnumerable<Tuple<Guid, IEnumerable<Guid>>> GetAllSourceRelations()
        {
            foreach (var source in _sources)
            {
                yield return Tuple.Create(source.Key, (IEnumerable<Guid>) source.Value);
            }
        }

        public IEnumerable<Guid> GetAllSources(IEnumerable<string> sourceTypes = null)
        {
            return sourceTypes.CheckNull().IsEmpty() ? _sources.Keys : _sources.Keys.Where(ek => _storage.IsEntityOfType(ek, sourceTypes));
        }

        public IEnumerable<Guid> GetAllTargets(IEnumerable<string> targetTypes = null)
        {
            return targetTypes.CheckNull().IsEmpty() ? _targets.Keys : _targets.Keys.Where(ek => _storage.IsEntityOfType(ek, targetTypes));
        }

        public IEnumerable<Guid> GetSources(Guid target, IEnumerable<string> sourceTypes = null)
        {
            if (!_targets.TryGetValue(target, out var sources))
            {
                return Enumerable.Empty<Guid>();
            }

            // Without a type filter the stored set itself is returned rather than a filtered
            // sequence.
            return sourceTypes.CheckNull().IsEmpty() ? sources : sources.Where(ek => _storage.IsEntityOfType(ek, sourceTypes));
        }

        public IEnumerable<Guid> GetTargets(Guid source, IEnumerable<string> targetTypes = null)
        {
            if (!_sources.TryGetValue(source, out var targets))
            {
                return Enumerable.Empty<Guid>();
            }

            return targetTypes.CheckNull().IsEmpty() ? targets : targets.Where(ek => _storage.IsEntityOfType(ek, targetTypes));
        }

        /// <summary>
        /// Emptied sets stay in the indexes; the result is true if either index lost the pair.
        /// </summary>
        public bool Remove(Guid source, Guid target)
        {
            var removed = _sources.TryGetValue(source, out var targets) && targets.Remove(target);
            removed |= _targets.TryGetValue(target, out var sources) && sources.Remove(source);
            return removed;
        }

        public void RemoveAll(Guid entity)
        {
            // Partners are read before any removal: the sources are keys whose target sets hold
            // this entity, and the targets are keys whose source sets hold it.
            var sources = GetSources(entity, null);
            var targets = GetTargets(entity, null);
            foreach (var source in sources)
            {
                _sources[source].Remove(entity);
            }

            foreach (var target in targets)
            {
                _targets[target].Remove(entity);
            }

            _sources.TryRemove(entity, out var _);
            _targets.TryRemove(entity, out var _);
        }

        #endregion
    }
}
