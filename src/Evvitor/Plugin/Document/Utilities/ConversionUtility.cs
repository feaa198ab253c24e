using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;

namespace Evvitor.Plugin.Document.Utilities
{
	/// <summary>
	/// Provides service methods based on SOA structure.
	/// </summary>
	public static class ConversionUtility
	{
		#region ChildlessMatrix

		/// <summary>
		/// Matrix with one data row, optionally preceded by a row of attribute type names and a
		/// header row. The last row holds the values.
		/// </summary>
		public class ChildlessMatrix : ArrayList
		{
			/// <summary>
			/// Maps each column's attribute type name to the value in the last row. Call it after
			/// all rows are added, because it reads whatever row is currently last.
			/// </summary>
			internal void BuildDictionary()
			{
				_dictionary.Clear();
				if (this.Count < 1)
				{
					return;
				}
				if (_columnTypeNames != null)
				{
					// Only the last row is indexed, so with a single data row it is the data row.
					var lastRow = this[this.Count - 1] as ArrayList;
					if (lastRow != null)
					{
						for (var i = 0; i < _columnTypeNames.Count; i++)
						{
							var key = _columnTypeNames[i] as string;
							if (key != null)
							{
								// A duplicate type name keeps the value of the later column. A
								// column with a null name is left out.
								_dictionary[key] = lastRow[i];
							}
						}
					}
				}
			}

			internal object GetDisplayName(string attributeTypeName, bool removeLinebreaks)
			{
				// Assumes the layout type names, header, data (three rows), with the display names
				// at index 1. This only holds when both the type-name row and the header row were
				// added.
				if (this.Count < 3)
				{
					return null;
				}
				if (_columnTypeNames != null)
				{
					var displayNamesRow = this[1] as ArrayList;
					// A header shorter than the type-name list would misalign the columns, so it
					// is ignored.
					if (displayNamesRow != null && displayNamesRow.Count >= _columnTypeNames.Count)
					{
						for (var i = 0; i < _columnTypeNames.Count; i++)
						{
							if (_columnTypeNames[i] != null && _columnTypeNames[i].Equals(attributeTypeName))
							{
								if (removeLinebreaks)
								{
									var value = displayNamesRow[i] as string;
									if (value != null)
									{
										return StorageUtility.RemoveLineBreaks(value, true);
									}
								}
								return displayNamesRow[i];
							}
						}
					}
				}
				return null;
			}

			internal object GetValue(string attributeTypeName, bool removeLinebreaks)
			{
				object value;
				// A missing name leaves value null, so null is returned without any error.
				var success = _dictionary.TryGetValue(attributeTypeName, out value);

				if (removeLinebreaks)
				{
					var strValue = value as string;
					if (strValue != null)
					{
						return StorageUtility.RemoveLineBreaks(strValue, true);
					}
				}
				return value;
			}

			readonly Dictionary<string, object> _dictionary = new Dictionary<string, object>();
			ArrayList _columnTypeNames;

			internal void SetColumnTypeNames(ArrayList columnTypeNames)
			{
				_columnTypeNames = columnTypeNames;
			}
		}

		#endregion

		#region ToChildlessMatrix + private methods

		/// <summary>
		/// Builds a childless matrix from a token's current properties.
		/// </summary>
		/// <param name="token">Source token</param>
		/// <param name="addHeader">if true, header will be added as the second matrix row</param>
		/// <param name="addAttributeTypeNames"> </param>
		/// <param name="proxy"> </param>
		/// <param name="valueSelector">Optional translator function that can be used to provide e.g. culture specific implementations or
		/// other on-the-fly value manipulations. If this delegate is provided, it is called for every matrix cell.</param>
		/// <param name="addDisplayName"></param>
		/// <returns></returns>
		public static ArrayList ToChildlessMatrix(
			this ContextToken token, ProxyBase proxy,
			bool addAttributeTypeNames = true, bool addHeader = false,
			Func<object, IAttributeType, object> valueSelector = null,
			bool addDisplayName = true)
		{
			// Columns follow the order of the data source's properties. All rows use this list so
			// their cells stay aligned.
			var properties = token.FacetView.DataSource.GetProperties(token).ToList();
			var matrix = new ChildlessMatrix();
			var columnTypeNames = new ArrayList(properties.Count);

			// The type names are always built, even when the row is not added, because
			// BuildDictionary and GetDisplayName rely on them.
			AddHeaderToArrayList(columnTypeNames, token, properties, true);
			matrix.SetColumnTypeNames(columnTypeNames);

			if (addAttributeTypeNames)
			{
				matrix.Add(columnTypeNames);
			}

			if (addHeader)
			{
				var header = new ArrayList(properties.Count);
				AddHeaderToArrayList(header, token, properties);
				matrix.Add(header);
			}

			var dataItem = new ArrayList(properties.Count);
			AddPropertiesToArrayList(dataItem, token, properties, proxy, valueSelector, addDisplayName);
			matrix.Add(dataItem);

			// Must run last, so the data row is the final row indexed.
			matrix.BuildDictionary();
			return matrix;
		}
		#endregion

		#region ToMatrix

		/// <summary>
		/// Builds child matrix from any token's current properties.
		/// </summary>
		/// <param name="token"></param>
		/// <param name="proxy"></param>
		/// <param name="addHeader"></param>
		/// <param name="valueSelector"></param>
		/// <returns></returns>
		public static ArrayList ToMatrix(
			this ContextToken token, ProxyBase proxy, bool addHeader=false,
			Func<object, IAttributeType, object> valueSelector = null)
		{
			var properties = token.FacetView.DataSource.GetProperties(token).ToList();
			var matrix = new ArrayList();

			if (addHeader)
			{
				var header = new ArrayList(properties.Count);
				AddHeaderToArrayList(header, token, properties);
				matrix.Add(header);

				// With a header, the result has two elements: the header row and a nested matrix
				// of data rows. It is not a flat list of rows.
				matrix.Add(ToMatrix(token, proxy, false, valueSelector));
			}
			else
			{
				// One row per proxy that the data source returns for this token and proxy.
				foreach (var p in token.FacetView.DataSource.GetProxies(token, proxy))
				{
					var matrixRow = new ArrayList(properties.Count);
					AddPropertiesToArrayList(matrixRow, token, properties, p, valueSelector);
					matrix.Add(matrixRow);
				}
			}

			return matrix;
		}

		/// <summary>
		/// Builds a matrix of all evvitor document properties in the collection.
		/// </summary>
		/// <typeparam name="T">Generic type of the list items</typeparam>
		/// <param name="list">Source element list</param>
		/// <param name="storage">Storage that will be used while fetching localized property names</param>
		/// <param name="addHeader">if true, header will be added as the first matrix row</param>
		/// <param name="typeHandler">Optional function to handle special typed output conversions</param>
		/// <returns></returns>
		public static ArrayList ToMatrix<T>(this IEnumerable<T> list, IStorage storage, bool addHeader = false, 
			Func<EvvitorDocumentPropertyAttribute.TypeHandlingMode, object, object> typeHandler = null)
		{
			var properties = GetEvvitorDocumentProperties<T>(storage);
			var matrix = new ArrayList();

			if (addHeader)
			{
				var header = new ArrayList(properties.Count);
				AddHeaderToArrayList(header, properties);
				matrix.Add(header);
				// The data rows are nested as a second element, the same shape as the token
				// overload.
				matrix.Add(ToMatrix(list, storage, typeHandler: typeHandler));
			}
			else
			{
				foreach (var listItem in list)
				{
					var matrixRow = new ArrayList(properties.Count);
					AddPropertiesToArrayList(matrixRow, properties, listItem, typeHandler);
					matrix.Add(matrixRow);
				}
			}

			return matrix;
		}

		/// <summary>
		/// Builds a matrix of all evvitor document properties in the collection.
		/// </summary>
		/// <typeparam name="T">Generic type of the items in IGrouping</typeparam>
		/// <typeparam name="TKey">Generic type of the grouping key</typeparam>
		/// <param name="grouped">Source IGrouping data</param>
		/// <param name="storage">Storage that will be used while fetching localized property names</param>
		/// <param name="addHeader">if true, header will be added as the first matrix row</param>
		/// <param name="typeHandler">Optional function to handle special typed output conversions</param>
		/// <returns></returns>
		public static ArrayList ToMatrix<T,TKey>(this IEnumerable<IGrouping<TKey,T>> grouped, IStorage storage, bool addHeader = false, 
			Func<EvvitorDocumentPropertyAttribute.TypeHandlingMode, object, object> typeHandler = null)
		{
			var keyProperties = GetEvvitorDocumentProperties<TKey>(storage);

			// Without key properties the group key itself fills one column, so the key takes one
			// column instead of zero.
			var keyPropertiesCount = keyProperties.IsEmpty() ? 1 : keyProperties.Count;

			var properties = GetEvvitorDocumentProperties<T>(storage);
			var matrix = new ArrayList();

			if (addHeader)
			{
				var header = new ArrayList(properties.Count);
				if (keyProperties.IsEmpty())
					header.Add("Key");
				else
					AddHeaderToArrayList(header, keyProperties);
				AddHeaderToArrayList(header, properties);

				matrix.Add(header);
				matrix.Add(ToMatrix(grouped, storage,typeHandler:typeHandler));
			}
			else
			{
				foreach (var group in grouped)
				{
					// This flag becomes true after the first item. Later rows of
					// a group get null key cells, so the key appears only once per group.
					var keyWritten = false;

					foreach (var item in group)
					{
						var matrixRow = new ArrayList(keyPropertiesCount + properties.Count);

						// Padding keeps the item columns aligned under the header.
						if (keyWritten)
						{
							for (var i = 0; i < keyPropertiesCount; i++)
							{
								matrixRow.Add(null);
							}
						}
						else
						{
							if (keyProperties.IsEmpty())
								matrixRow.Add(group.Key);
							else
								AddPropertiesToArrayList(matrixRow, keyProperties, group.Key, typeHandler);
							keyWritten = true;
						}

						AddPropertiesToArrayList(matrixRow, properties, item, typeHandler);

						matrix.Add(matrixRow);
					}
				}
			}

			return matrix;
		}
		#endregion

		#region Shared private methods

		#region Evvitor Document
		/// <summary>
		/// A property whose display name cannot be read gets a null header cell, so the column
		/// count still matches.
		/// </summary>
		static void AddHeaderToArrayList(ArrayList item, List<EvvitorDocumentPropertyInfo> properties)
		{
			for (var i = 0; i < properties.Count; i++)
			{
				var p = properties[i];
				try
				{
					item.Add(p.DisplayName);
				}
				catch (Exception)
				{
					item.Add(null);
				}
			}
		}
		#endregion

		#region Obsolete
		/// <summary>
		/// When the flag is set, this writes attribute type names, or the group key for secondary
		/// property groups, instead of localized labels.
		/// </summary>
		static void AddHeaderToArrayList(ArrayList item, ContextToken token, List<FacetViewProperty> properties, bool addAttributeTypeNamesInsteadOfPropertyDisplayNames = false)
		{
			for (var i = 0; i < properties.Count; i++)
			{
				var p = properties[i];
				try
				{
					if (addAttributeTypeNamesInsteadOfPropertyDisplayNames)
					{
						IAttributeType at;
						if (p.IsAttribute(token.Context, out at) || p.IsAttributeOfRelatedContext(token.Context, out at))
						{
							item.Add(at != null ? at.Name : null);
						}
						else
						{
							// Propery is FacetViewSecondaryPropertyGroup
							item.Add(p.GroupItem.Key);
						}
					}
					else
					{
						item.Add(p.GetLocalizedDisplayName(token.Context.Storage));
					}
				}
				catch (Exception)
				{
					item.Add(null);
				}
			}
		}
		#endregion

		#region Evvitor Document
		static void AddPropertiesToArrayList(ArrayList item, List<EvvitorDocumentPropertyInfo> properties, object listItem, 
			Func<EvvitorDocumentPropertyAttribute.TypeHandlingMode, object, object> typeHandler)
		{
			for (var i = 0; i < properties.Count; i++)
			{
				var p = properties[i];

				try
				{
					// A throwing getter gives a null cell, so the row keeps its width.
					var value = p.Property.GetMethod.Invoke(listItem, new object[0]);

					if (p.TypeHandling == EvvitorDocumentPropertyAttribute.TypeHandlingMode.Default)
					{
						item.Add(value);
					}
					else
					{
						// Non-default handling with no typeHandler gives a null cell.
						item.Add(typeHandler?.Invoke(p.TypeHandling, value));
					}
				}
				catch (Exception)
				{
					item.Add(null);
				}
			}
		}
		#endregion

		#region Obsolete
		static void AddPropertiesToArrayList(ArrayList item, ContextToken token, List<FacetViewProperty> properties, ProxyBase proxy, 
			Func<object, IAttributeType, object> valueSelector, bool addDisplayName = true)
		{
			for (var i = 0; i < properties.Count; i++)
			{
				var p = properties[i];
				try
				{
					var at = p.GetAttributeType(token.Context) ?? null;
					var value = p.Getter?.Invoke(proxy, token);

					// A selector that returns null keeps the original value.
					value = valueSelector?.Invoke(value, at) ?? value;

					if (addDisplayName)
					{
						var rc = value as RelatedContext;
						if (rc != null)
						{
							// A related context is flattened into a list: the titles of the direct
							// items first, then the titles of their children.
							value = rc.ItemsSource.Select(x => x.Proxy != null ? RelatedContext.EntityAdapter.GetAdapterTitle(rc, x.Proxy) : null).Concat(
								rc.ItemsSource.Select(y => y?.Children).SelectMany(z => z).
									Select(p2 => RelatedContext.EntityAdapter.GetAdapterTitle(rc, p2))).ToArrayList();
						}
					}
					else {
						var rc = value as RelatedContext;
						if (rc != null)
						{
							// The same flattening, but it yields primary entities instead of
							// titles.
							value = rc.ItemsSource.Select(x => x.Proxy?.PrimaryEntity).Concat(
								rc.ItemsSource.Select(y => y?.Children).SelectMany(z => z).
									Select(p2 => p2.PrimaryEntity)).ToArrayList();
						}
					}

					item.Add(value);
				}
				catch (Exception)
				{
					item.Add(null);
				}
			}
		}
		#endregion

		/// <summary>
		/// Only readable properties marked with EvvitorDocumentPropertyAttribute are used. A
		/// property with several such attributes produces several entries.
		/// </summary>
		static List<EvvitorDocumentPropertyInfo> GetEvvitorDocumentProperties<T>(IStorage storage)
		{
			var properties = (from p in typeof(T).GetProperties().Where(p => p.CanRead)
							  from a in p.GetCustomAttributes<EvvitorDocumentPropertyAttribute>()
							  select new EvvitorDocumentPropertyInfo()
							  {
								  Property = p,
								  Order = a.Order,
								  TypeHandling = a.TypeHandling,
								  DisplayName = !string.IsNullOrWhiteSpace(a.GetLocalizedDisplayName(storage, null, default(CultureVariant), p.Name)) ? a.GetLocalizedDisplayName(storage, null, default(CultureVariant), p.Name) : p.Name
							  }).OrderBy(p => p.Order).ToList();

			// check the property having same order value.
			var orderedProperties = from p in properties
									group p by p.Order into g
									where g.Count() > 1
									select g;
			// Two entries with the same Order would make the column order ambiguous, so this
			// throws InvalidOperationException and lists the clashing properties.
			if (orderedProperties.IsNotEmpty())
			{
				throw new InvalidOperationException($"The properties {string.Join(", ", from p in orderedProperties from x in p select x.Property.Name)} have no unique order number.");
			}

			// Since the orders are unique at this point, this only returns the list sorted by
			// Order.
			return (from p in properties
					group p by p.Order into g
					orderby g.Key
					select g.First()).ToList();
		}
		#endregion

		/// <summary>
		/// One exported column: the property to read, its position, how it is converted, and its
		/// header text.
		/// </summary>
		public struct EvvitorDocumentPropertyInfo
		{
			public PropertyInfo Property;
			public int Order;
			public EvvitorDocumentPropertyAttribute.TypeHandlingMode TypeHandling;
			public string DisplayName;
		}
	}
}
