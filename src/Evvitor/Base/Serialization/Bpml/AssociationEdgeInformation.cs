/*
 * Records, for each edge item's origin key, the shapes that draw that one association edge, so
 * callers can check whether an item already has an edge and fetch its shapes. AddConnection opens
 * the list for an item and must come before AddConnectionsNextEdge, which only appends to a list
 * that already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Serialization.Bpml
{
	/// <summary>
	/// Repräsentiert die Beschreibung einer von einem Container ausgelösten Verbindungslinie.
	/// </summary>
	public class AssociationEdgeInformation
	{
		/// <summary>
		/// The key is the item's origin key, and the first entry in each list is the shape passed
		/// to AddConnection.
		/// </summary>
		private readonly Dictionary<string, List<IShape>> _itemToKnownEgdeDict;

		internal AssociationEdgeInformation(Bpml.BpmlDefinitions container)
		{
			this.Container = container ;
			_itemToKnownEgdeDict = new();
		}

		private Bpml.BpmlDefinitions Container { get; set; }

		/// <summary>
		/// Ergänzt der Liste der Form
		/// </summary>
		/// <exception cref="ParameterException"></exception>
		public void AddConnection(IShape edge)
		{
			if (edge == null)
			{
				throw new ParameterException("edge", "AddConnection");
			}

			edge.EnsureOriginKey();
			edge.Item.EnsureOriginKey();

			// Dictionary.Add throws ArgumentException if the item already has a list, so each item
			// can be opened only once.
			_itemToKnownEgdeDict.Add(edge.Item.OriginKey, new(edge.YieldThis()));
		}

		/// <summary>
		/// Ergänzt der Liste der Form
		/// </summary>
		/// <exception cref="ParameterException"></exception>
		public void AddConnectionsNextEdge(IShape edge)
		{
			if (edge == null)
			{
				throw new ParameterException("edge", "AddConnectionsNextEdge");
			}

			if (_itemToKnownEgdeDict.ContainsKey(edge.Item.OriginKey))
			{
				edge.EnsureOriginKey();

				_itemToKnownEgdeDict[edge.Item.OriginKey].Add(edge);
			}
			else
			{
				// Reached when AddConnection was never called for this edge's item.
				throw new ArgumentException("This is not a further registration.", "edge");
			}
		}

		public bool ContainsEdge(IItem edgeItem)
		{
			var edgeShape = this.GetFirstMatchingShape(edgeItem);

			return edgeShape != null;
		}

		public IShape GetFirstMatchingShape(IItem edgeItem)
		{
			if (!_itemToKnownEgdeDict.ContainsKey(edgeItem.OriginKey))
			{
				return null;
			}

			// This returns the shape given to AddConnection, because later shapes are appended
			// behind it.
			return _itemToKnownEgdeDict[edgeItem.OriginKey].FirstOrDefault();
		}

		internal IEnumerable<IShape> GetShapesOfEdge(string key)
		{
			if (!_itemToKnownEgdeDict.ContainsKey(key))
			{
				return [];
			}

			// The stored list itself is returned, so shapes added later also appear through it.
			return _itemToKnownEgdeDict[key];
		}
	}
}
