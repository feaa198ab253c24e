/*
 * Joins sequence-flow edges drawn as several edge shapes into chains, each kept under the origin
 * key of its root edge item. Three dictionaries track each chain: one maps every member item to
 * the root key, one holds the chain's shapes in join order, and one holds the shape lying between
 * the joined edges. The Get methods resolve any member item to the first or last shape of its
 * chain.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Serialization.Bpml
{
	/// <summary>
	/// Repräsentiert die Beschreibung einer von einem Container ausgelösten Verbindungslinie.
	/// </summary>
	public class SequenceFlowEdgeInformation
	{
		/// <summary>
		/// Maps each edge item's origin key to the root key of its chain, and a root maps to
		/// itself.
		/// </summary>
		private readonly Dictionary<string, string> _itemToEgdeItemDict;

		// Alle Edges die ausgehend vom StartShape in diese Edge münden.
		private readonly Dictionary<string, List<IShape>> _itemToKnownEgdeDict;

		// Speichert die zwischen diesen beiden Edges befindliche Form, da im BPMN keine Form mittig der Verbindung
		// liegen darf.

		private readonly Dictionary<string, IShape> _itemToStructShapeDict;

		internal SequenceFlowEdgeInformation(Bpml.BpmlDefinitions container)
		{
			this.Container = container ;
			_itemToKnownEgdeDict = new();
			_itemToEgdeItemDict = new();
			_itemToStructShapeDict = new();
		}

		private Bpml.BpmlDefinitions Container { get; set; }

		/// <summary>
		/// Ergänzt der Liste der Form
		/// </summary>
		/// <exception cref="ParameterException"></exception>
		public void AddSingleEdgeConnection(IShape edge)
		{
			if (edge == null)
			{
				throw new ParameterException("edge", "AddSingleEdgeConnection");
			}

			edge.EnsureOriginKey();
			edge.Item.EnsureOriginKey();

			// Dictionary.Add throws ArgumentException if the item is already registered.
			_itemToKnownEgdeDict.Add(edge.Item.OriginKey, new(edge.YieldThis()));
			_itemToEgdeItemDict.Add(edge.Item.OriginKey, edge.Item.OriginKey); // inEdge
		}

		public void Combine(IShape inEdge, IShape structShape, IShape outEdge, CultureInfo culture)
		{
			if (inEdge == null)
			{
				return;
			}

			if (outEdge == null)
			{
				return;
			}

			inEdge.Item.EnsureOriginKey();
			outEdge.Item.EnsureOriginKey();

			string key = inEdge.Item.OriginKey;

			// An inEdge that is already part of a chain is redirected to that chain's root, so the
			// join extends the existing chain.
			if (_itemToEgdeItemDict.ContainsKey(inEdge.Item.OriginKey))
			{
				key = _itemToEgdeItemDict[inEdge.Item.OriginKey];
			}

			if (!_itemToKnownEgdeDict.ContainsKey(key))
			{
				_itemToKnownEgdeDict.Add(key, new(inEdge.YieldThis()));
				_itemToEgdeItemDict.Add(key, key); // inEdge
			}

			string outKey = outEdge.Item.OriginKey;
			// Worked example: AddSingleEdgeConnection(A), Combine(A,s1,B) and Combine(C,s2,D) give
			// chains A:[A,B] and C:[C,D]. Combine(B,s3,C) then resolves B to root A and finds that
			// C is a root. It merges the two into A:[A,B,C,D] and remaps C and D to A.
			if (outKey != key && _itemToKnownEgdeDict.TryGetValue(outKey, out List<IShape> outChain)
				&& _itemToEgdeItemDict.TryGetValue(outKey, out string outRoot) && outRoot == outKey)
			{
				// outEdge starts a chain of its own, so that chain is appended to this one.
				_itemToKnownEgdeDict[key].AddRange(outChain.Where(s => !_itemToKnownEgdeDict[key].Contains(s)).ToList());
				foreach (string itemKey in _itemToEgdeItemDict.Where(p => p.Value == outKey).Select(p => p.Key).ToList())
				{
					_itemToEgdeItemDict[itemKey] = key;
				}
				_itemToKnownEgdeDict.Remove(outKey);
				if (_itemToStructShapeDict.TryGetValue(outKey, out IShape outStructShape))
				{
					// TryAdd keeps a struct shape the receiving chain already has. In the example
					// s1 stays at this point, and s3 then overwrites it below.
					_itemToStructShapeDict.TryAdd(key, outStructShape);
					_itemToStructShapeDict.Remove(outKey);
				}
			}
			else if (!_itemToKnownEgdeDict[key].Contains(outEdge))
			{
				_itemToKnownEgdeDict[key].Add(outEdge); // outEdge
				// Dictionary.Add throws ArgumentException if outEdge's item is already mapped, for
				// example as a non-root member of another chain.
				_itemToEgdeItemDict.Add(outEdge.Item.OriginKey, key); // outEdge
			}

			if (structShape != null && structShape.Item != null)
			{
				_itemToStructShapeDict[key] = structShape;
			}
		}

		public bool ContainsFlowEdge(IItem edgeItem)
		{
			return this.GetStartShape(edgeItem)!= null;
		}

		public IShape GetEndShape(IItem edgeItem)
		{
			if (!_itemToEgdeItemDict.ContainsKey(edgeItem.OriginKey))
			{
				return null;
			}

			// The end shape is the one appended last, following the order of the Combine calls.
			return _itemToKnownEgdeDict[_itemToEgdeItemDict[edgeItem.OriginKey]].LastOrDefault();
		}

		public IShape GetStartShape(IItem edgeItem)
		{
			if (!_itemToEgdeItemDict.ContainsKey(edgeItem.OriginKey))
			{
				return null;
			}

			return _itemToKnownEgdeDict[_itemToEgdeItemDict[edgeItem.OriginKey]].FirstOrDefault();
		}

		public IShape GetStructShapeFor(string key)
		{
			if (!_itemToStructShapeDict.ContainsKey(key))
			{
				return null;
			}

			return _itemToStructShapeDict[key];
		}

		/// <summary>
		/// Expects a root key, so a non-root member's own key returns an empty result.
		/// </summary>
		internal IEnumerable<IShape> GetShapesOfEdge(string key)
		{
			if (!_itemToKnownEgdeDict.ContainsKey(key))
			{
				return [];
			}

			return _itemToKnownEgdeDict[key];
		}
	}
}
