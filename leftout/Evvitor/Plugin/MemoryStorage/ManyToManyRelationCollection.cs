/*
 * Keeps an N:M relation between keys of A and keys of B as two mirrored sorted indexes, one from A
 * to its set of B keys and one from B to its set of A keys, so either side can be looked up
 * directly. AddRelation and RemoveRelation update both indexes together. The lookups turn the
 * stored keys back into values through the delegates given at construction. Every method locks the
 * instance, so calls run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Evvitor.Plugin.MemoryStorage {
  /// <summary>
  ///   Provides means to model and manage N:M releationships.
  /// </summary>
  /// <typeparam name="TKeyA">Key type of collection A.</typeparam>
  /// <typeparam name="TValueA">Value type of collection A.</typeparam>
  /// <typeparam name="TKeyB">Key type of collection B.</typeparam>
  /// <typeparam name="TValueB">Value type of collection B.</typeparam>
  internal sealed class ManyToManyRelationCollection<TKeyA, TValueA, TKeyB, TValueB>
  where TKeyA : IComparable
  where TKeyB : IComparable {
    #region Types

    internal delegate TKeyA KeyOfA(TValueA valueA);
    internal delegate TKeyB KeyOfB(TValueB valueB);
    internal delegate TValueA ValueOfA(TKeyA keyA);
    internal delegate TValueB ValueOfB(TKeyB keyB);

    #endregion

    #region Fields

    /// <summary>
    /// Inner dictionaries serve as sets: only their keys matter and each value is null.
    /// </summary>
    private readonly SortedDictionary<TKeyA, SortedDictionary<TKeyB, object>> _a2bRelations;
    private readonly SortedDictionary<TKeyB, SortedDictionary<TKeyA, object>> _b2aRelations;

    private readonly KeyOfA _keyOfA; // pk of A
    private readonly KeyOfB _keyOfB; // pk of B
    private readonly ValueOfA _valueOfA; // retrieve a by its key
    private readonly ValueOfB _valueOfB; // retrieve b by its key

    #endregion

    #region Construction

    internal ManyToManyRelationCollection(KeyOfA keyOfA, KeyOfB keyOfB, ValueOfA valueOfA, ValueOfB valueOfB) {
      if (keyOfA == null) {
        throw new ArgumentNullException("keyOfA");
      }
      if (keyOfB == null) {
        throw new ArgumentNullException("keyOfB");
      }
      if (valueOfA == null) {
        throw new ArgumentNullException("valueOfA");
      }
      if (valueOfB == null) {
        throw new ArgumentNullException("valueOfB");
      }

      _a2bRelations = new SortedDictionary<TKeyA, SortedDictionary<TKeyB, object>>();
      _b2aRelations = new SortedDictionary<TKeyB, SortedDictionary<TKeyA, object>>();

      _keyOfA = keyOfA;
      _keyOfB = keyOfB;
      _valueOfA = valueOfA;
      _valueOfB = valueOfB;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Synchronized locks on the instance for the whole call, so another caller never sees one
    /// index updated without the other.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    internal void AddRelation(TKeyA a, TKeyB b) {
      if (!_a2bRelations.ContainsKey(a)) {
        _a2bRelations[a] = new SortedDictionary<TKeyB, object>();
      }
      // The indexer overwrites an existing entry instead of throwing, so adding a pair a second
      // time changes nothing.
      _a2bRelations[a][b] = null;

      if (!_b2aRelations.ContainsKey(b)) {
        _b2aRelations[b] = new SortedDictionary<TKeyA, object>();
      }
      _b2aRelations[b][a] = null;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    internal IList<TValueB> GetRelationsOfA(TKeyA a) {
      var List = new List<TValueB>();
      if (_a2bRelations.ContainsKey(a)) {
        foreach (TKeyB keyB in _a2bRelations[a].Keys) {
          // Values come back in ascending order of B key because the inner dictionary is sorted,
          // and an unknown a yields an empty list.
          List.Add(_valueOfB(keyB));
        }
      }
      return List;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    internal IList<TValueA> GetRelationsOfB(TKeyB b) {
      var List = new List<TValueA>();
      if (_b2aRelations.ContainsKey(b)) {
        foreach (TKeyA keyA in _b2aRelations[b].Keys) {
          List.Add(_valueOfA(keyA));
        }
      }
      return List;
    }

    /// <summary>
    /// Returns true only when an outer entry is dropped. For example, with pairs (a1,b1), (a2,b1)
    /// and (a1,b2), removing (a1,b1) leaves a1 with b2 and b1 with a2, so the result is false.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    internal bool RemoveRelation(TKeyA a, TKeyB b) {
      bool Removed1 = false;
      if (_a2bRelations.ContainsKey(a)) {
        _a2bRelations[a].Remove(b);
        // An emptied inner set is removed, so the outer key disappears once its last relation is
        // gone.
        if (_a2bRelations[a].Count == 0) {
          Removed1 = _a2bRelations.Remove(a);
        }
      }

      bool Removed2 = false;
      if (_b2aRelations.ContainsKey(b)) {
        _b2aRelations[b].Remove(a);
        if (_b2aRelations[b].Count == 0) {
          Removed2 = _b2aRelations.Remove(b);
        }
      }

      return Removed1 || Removed2;
    }

    #endregion
  }
}
