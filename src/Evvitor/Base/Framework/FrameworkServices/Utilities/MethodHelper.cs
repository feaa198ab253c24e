using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Base;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Security;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.RegularExpressions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System;
using System.Text.RegularExpressions;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	/// <summary>
	/// Implements helper extension methods for and on objects implementing the <see cref="Evvitor.Base.Framework.Method.IMethod"/> interface.
	/// </summary>
	public static class MethodHelper
	{
		/// <summary>
		/// Ensures the <paramref name="source"/> collection of <see cref="ISelectableValue"/> objects contains an entry for the attribute value of <paramref name="type"/> of the <paramref name="entity"/>. That means the value would be provided as a fallback in case of the matching <see cref="IAttributeType"/> has no selectable values.
		/// </summary>
		/// <param name="source">The <see cref="IEnumerable{ISelectableValue}"/> to append the existing value to.</param>
		/// <param name="entity">The <see cref="IEntity"/> object the existing value should be retrieved from.</param>
		/// <param name="type">The name of the required attribute.</param>
		/// <returns></returns>
		/// <example>
		/// {
		///		<para/>
		///		<para>string dataSetHolderTypeOriginKey = methodType.Key.Value;</para>
		///		<para>GetSelectableAttributeValues<SelectableValueWrapper>(storage, storable =></para>
		///		<para>{</para>
		///		<para>	if (method.FindEntityType((storable as IEntity).Type) is IDataSetHolderType dshType)</para>
		///		<para>	{</para>
		///		<para>		return new SelectableValueWrapper</para>
		///		<para>		(</para>
		///		<para>			storable,</para>
		///		<para>			dshType.Icon ?? Constants.DataSetHolderTypeIcon,</para>
		///		<para>			method.CreateLocalizedDisplayName(dataSetHolderTypeOriginKey, dshType, storage, CultureInfo.CurrentUICulture),</para>
		///		<para>			tooltip: method.CreateLocalizedToolTip(dataSetHolderTypeOriginKey, dshType, storage, CultureInfo.CurrentUICulture)</para>
		///		<para>		);</para>
		///		<para>	}</para>
		///		<para>	return null;</para>
		///		<para>})</para>
		///		<para>.AddExistingValueAsFallbackIfEmpty(entity, "AT_DATASETHOLDER_TYPE");</para>
		///		<para>}</para>
		/// </example>
		public static IEnumerable<ISelectableValue> AddExistingValueAsFallbackIfEmpty(this IEnumerable<ISelectableValue> source, IEntity entity, string type)
		{
			// The fallback applies only when nothing is selectable; a non-empty source is returned
			// unchanged even if it lacks the entity's current value.
			if (  source.IsEmpty()
			   && entity is not null
			   && string.IsNullOrWhiteSpace(type) is false )
			{
				// The invariant-culture value is preferred, and the data culture is tried only
				// when that lookup yields null. A blank invariant value does not fall through.
				string existingValue = entity.GetAttributeValue<string>(type, CultureInfo.InvariantCulture)
									?? entity.GetAttributeValue<string>(type, ExternalServices.GetDataCulture());

				if (string.IsNullOrWhiteSpace(existingValue) is false )
				{
					// The existing value serves as both key and display name for every culture, so
					// it shows up verbatim.
					return existingValue.AsLocalizedSelectable(v => v, (v, c) => v).YieldThis();
				}
			}

			return source;
		}

		/// <summary>
		/// Adds the existing value of a given attribute of <paramref name="entity"/> to <paramref name="source"/> if it's not already contained. Does nothing otherwise.
		/// </summary>
		/// <param name="source">The <see cref="IEnumerable{string}"/> to append the existing value to.</param>
		/// <param name="entity">The <see cref="IEntity"/> object the existing value should be retrieved from.</param>
		/// <param name="type">The name of the required attribute.</param>
		/// <returns></returns>
		/// <example>
		/// <para></para>
		/// <para>//Just adds the value.</para>
		/// <para>return new[] { "SPECIFIC1", "SPECIFIC2", "YOUNOT" }.AddExistingValueIfNotContained(entity, "AT_TYPE_SPECIFIC");</para>
		/// <para></para>
		/// </example>
		public static IEnumerable<string> AddExistingValueIfNotContained(this IEnumerable<string> source, IEntity entity, string type)
		{
			if (   entity is null
				|| string.IsNullOrWhiteSpace(type) )
			{
				return source;
			}

			string existingValue = entity.GetAttributeValue<string>(type, CultureInfo.InvariantCulture)
								?? entity.GetAttributeValue<string>(type, ExternalServices.GetDataCulture());

			if (string.IsNullOrWhiteSpace(existingValue) )
			{
				return source;
			}

			// Contains uses the default string equality, so a value differing only in case is
			// appended as a second entry.
			if (source.Contains(existingValue) )
			{
				return source;
			}

			return source.Append(existingValue);
		}


		/// <summary>
		/// Checks if inbound connections are possible for the given shape.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface representing the meta data 
		/// to be relevant for the given shape.</param>
		/// <param name="shape">The shape to check.</param>
		/// <param name="countOfTargetShapes">The number of target shapes, in case this method is called during a resizing process and the target shapes might not necessarily reflect the current number.</param>
		/// <param name="countOfSourceShapes">The number of source shapes, in case this method is called during a resizing process and the source shapes might not necessarily reflect the current number.</param>
		/// <returns>Returns '<b>true</b>' if, either <see cref="ShapeRef.MaxInbound">max inbound</see> is higher than the number of
		/// existing inbound shapes, or <see cref="ShapeRef.InOutboundSwitchAllowed"/> is switched on and <see cref="ShapeRef.MaxOutbound">max outbound</see> is higher than the number of existing inbound shapes;
		/// otherwise<br/>
		/// returns '<b>false</b>'.</returns>
		public static bool AreInboundConnectionsPossible(this IMethod method, IShape shape, int countOfTargetShapes = -1, int countOfSourceShapes = -1)
		{
			if (method == null || shape == null)
			{
				return false;
			}

			// -1 means "not supplied": counts are then computed two hops away through connection
			// shapes, skipping those typed ETX_INVALID and counting only structure-building end
			// shapes. Callers in the middle of a resize pass their own counts because the graph is
			// not yet up to date.
			countOfTargetShapes = countOfTargetShapes == -1
			                    ? shape.GetTargetShapes().Where(s => s.Type != "ETX_INVALID")
			                           .SelectMany(s => s.GetTargetShapes()).Where(s => method.IsStructureBuildingShape(s)).Count()
			                    : countOfTargetShapes;

			countOfSourceShapes = countOfSourceShapes == -1
			                    ? shape.GetSourceShapes().Where(s => s.Type != "ETX_INVALID")
			                           .SelectMany(s => s.GetSourceShapes()).Where(s => method.IsStructureBuildingShape(s)).Count()
			                    : countOfSourceShapes;

			var shapeRef = method.GetDiagramShapeReference(shape);

			if (shapeRef == null)
			{
				return false;
			}

			// Outbound capacity is checked with <= and inbound with <, because adding an inbound
			// connection raises the source count by one. For example, with MaxInbound 2 and 1
			// source, one more inbound connection is still possible. The second pair swaps the
			// limits for shapes whose in and out roles may be switched; && binds tighter than ||,
			// so the switch flag only guards that second pair.
			return    countOfTargetShapes <= GetMaxOutbound(shapeRef)
			       && countOfSourceShapes <  GetMaxInbound(shapeRef)
			       || countOfTargetShapes <= GetMaxInbound(shapeRef)
			       && countOfSourceShapes <  GetMaxOutbound(shapeRef)
			       && shapeRef.InOutboundSwitchAllowed;
		}

		/// <summary>
		/// Checks if outbound connections are possible for the given shape.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface representing the meta data 
		/// to be relevant for the given shape.</param>
		/// <param name="shape">The shape to check.</param>
		/// <param name="countOfTargetShapes">The number of target shapes, in case this method is called during a resizing process and the target shapes might not necessarily reflect the current number.</param>
		/// <param name="countOfSourceShapes">The number of source shapes, in case this method is called during a resizing process and the source shapes might not necessarily reflect the current number.</param>
		/// <returns>
		/// Returns '<b>true</b>' if, either <see cref="ShapeRef.MaxOutbound">max outbound</see> is higher than the number of
		/// existing outbound shapes, or <see cref="ShapeRef.InOutboundSwitchAllowed"/> is switched on and <see cref="ShapeRef.MaxInbound">max inbound</see> is higher than the number of existing inbound shapes;
		/// otherwise<br/>
		/// returns '<b>false</b>'.
		/// </returns>
		public static bool AreOutboundConnectionsPossible(this IMethod method, IShape shape, int countOfTargetShapes = -1, int countOfSourceShapes = -1)
		{
			if (method == null || shape == null)
			{
				return false;
			}

			countOfTargetShapes = countOfTargetShapes == -1
			                    ? shape.GetTargetShapes().Where(s => s.Type != "ETX_INVALID")
			                           .SelectMany(s => s.GetTargetShapes()).Where(s => method.IsStructureBuildingShape(s)).Count()
			                    : countOfTargetShapes;

			countOfSourceShapes = countOfSourceShapes == -1
			                    ? shape.GetSourceShapes().Where(s => s.Type != "ETX_INVALID")
			                           .SelectMany(s => s.GetSourceShapes()).Where(s => method.IsStructureBuildingShape(s)).Count()
			                    : countOfSourceShapes;

			var shapeRef = method.GetDiagramShapeReference(shape);

			if (shapeRef == null)
			{
				return false;
			}

			// Mirrors the inbound check: target count must stay below MaxOutbound while source
			// count may equal MaxInbound. The parentheses restrict InOutboundSwitchAllowed to the
			// swapped-limit alternative.
			return    countOfSourceShapes <= GetMaxInbound(shapeRef)
			       && countOfTargetShapes <  GetMaxOutbound(shapeRef)
			       || (   countOfSourceShapes <= GetMaxOutbound(shapeRef)
				       && countOfTargetShapes <  GetMaxInbound(shapeRef)
				       && shapeRef.InOutboundSwitchAllowed );
		}

		/// <summary>
		/// Converts the given <paramref name="source"/> to an <see cref="IEnumerable{T}"/> of localized elements.
		/// </summary>
		/// <typeparam name="T">The type of the input objects.</typeparam>
		/// <param name="source">The objects to convert as an <see cref="IEnumerable{T}"/>.</param>
		/// <param name="getKey">A delegate retrieving the <see cref="IKey{TKey}.Key"/> value of the objects.</param>
		/// <param name="getDisplayName">A delegate retrieving the <see cref="ILocalizedDisplayName.GetDisplayName(CultureInfo)"/> value of the objects.</param>
		/// <param name="getDescription">A delegate retrieving the <see cref="IDescription.GetDescription(CultureInfo)"/> value of the objects.</param>
		/// <param name="getTooltip">A delegate retrieving the <see cref="ISelectableValue.GetToolTip(CultureInfo)"/> value of the objects.</param>
		/// <param name="getSymbol">A delegate retrieving value of <see cref="ISelectableValue.Symbol"/>.</param>
		/// <returns>Returns an <see cref="IEnumerable{ISelectableValue}"/>, decorating the input <see cref="IEnumerable{T}"/>.</returns>
		/// <remarks>
		/// This methods additionally check if <paramref name="source"/> and the produced elements are actually not <see langword="null"/>, using the <see cref="LinqUtility.CheckNull{T}(IEnumerable{T})"/> method.
		/// </remarks>
		/// <example>
		/// <para>IEnumerable{<see cref="ISelectableValue"/>} availableValues =>
		/// <para>   GetNotLinkedStorables<![CDATA[<UserType>]]>(storage, caption.Context, filterQueryName: MethodQueries.SearchForDataSetHolderReferenceNotLinked)</para>
		/// <para>   .AsLocalizedSelectable(</para>
		/// <para>      userType => userType.Key,</para>
		/// <para>      (userType, c) => userType.GetDisplayName(c),</para>
		/// <para>      (userType, c) => userType.GetDescription(c),</para>
		/// <para>      (userType, c) => userType.GetToolTip(c));</para>
		/// </example>
		public static IEnumerable<ISelectableValue> AsLocalizedSelectable<T>(this IEnumerable<T> source, Func<T, string> getKey, Func<T, CultureInfo, string> getDisplayName, Func<T, CultureInfo, string> getDescription = null, Func<T, CultureInfo, string> getTooltip = null, Func<T, IAttributeSymbol> getSymbol = null)
			=> source.CheckNull().ExcludeNullValues().Select(t => new LocalizedSelectableValueWrapper<T>(t, getKey, getDisplayName, getDescription, getTooltip, getSymbol));


		/// <summary>
		/// Converts the given <paramref name="t"/> to an <see cref="ISelectableValue"/> object retrieving the <see cref="IKey{TKey}.Key"/>, and the name of <see cref="ILocalizedDisplayName.TextKey"/> and its display name objects from the delegates provided.
		/// </summary>
		/// <typeparam name="T">The type of the input object.</typeparam>
		/// <param name="t">The object to convert as an <see cref="ISelectableValue"/>.</param>
		/// <param name="getKey">A delegate retrieving the <see cref="IKey{TKey}.Key"/> value of the object.</param>
		/// <param name="getDisplayName">A delegate retrieving the <see cref="ILocalizedDisplayName.GetDisplayName(CultureInfo)"/> value of <paramref name="t"/>.</param>
		/// <param name="getDescription">A delegate retrieving the <see cref="IDescription.GetDescription(CultureInfo)"/> value of the object.</param>
		/// <param name="getTooltip">A delegate retrieving the <see cref="ISelectableValue.GetToolTip(CultureInfo)"/> value of <paramref name="t"/>.</param>
		/// <param name="getSymbol">A delegate retrieving value of <see cref="ISelectableValue.Symbol"/>.</param>
		/// <returns>Returns an <see cref="ISelectableValue"/>, decorating the input <paramref name="t"/>.</returns>
		public static ISelectableValue AsLocalizedSelectable<T>(this T t, Func<T, string> getKey, Func<T, CultureInfo, string> getDisplayName, Func<T, CultureInfo, string> getDescription = null, Func<T, CultureInfo, string> getTooltip = null, Func<T, IAttributeSymbol> getSymbol = null)
			=> new LocalizedSelectableValueWrapper<T>(t, getKey, getDisplayName, getDescription, getTooltip, getSymbol);

		
		/// <summary>
		/// Converts the given <paramref name="source"/> to an <see cref="IEnumerable{T}"/> of <see cref="ISelectableValue"/> elements by retrieving the value of <see cref="IKey{TKey}.Key"/> from<br/>
		/// <see cref="StorageUtility.GetKey"/> and the name of <see cref="ILocalizedDisplayName.TextKey"/> from <see cref="ILocalizedDisplayName.TextKey"/>.<br/>
		/// Optionally a method retrieving the instance's symbol value can be provided.
		/// </summary>
		/// <typeparam name="T">Generic type <typeparamref name="T"/> must be a reference type and implement interfaces <see cref="IKey{TKey}"/> and <see cref="ILocalizedDisplayName"/>. Where <see cref="IKey{TKey}"/> is referencing a string, as <see cref="ISelectableValue"/> is based on string. Usually instances implementing <see cref="IMethodEntry"/> are provided.</typeparam>
		/// <param name="source">The objects to convert as an <see cref="IEnumerable{T}"/>.</param>
		/// <param name="getSymbol">Optional: A delegate retrieving value of <see cref="ISelectableValue.Symbol"/>.</param>
		/// <returns>Returns an <see cref="IEnumerable{ISelectableValue}"/>, decorating the input <see cref="IEnumerable{T}"/>.</returns>
		/// <remarks>
		/// This methods additionally check if <paramref name="source"/> and the produced elements are actually not <see langword="null"/>, using the <see cref="LinqUtility.CheckNull{T}(IEnumerable{T})"/> method.
		/// </remarks>
		public static IEnumerable<ISelectableValue> AsSelectable<T>(this IEnumerable<T> source, Func<T, IAttributeSymbol> getSymbol = null) where T : IKey<string>
			=> source.CheckNull().ExcludeNullValues().Select(t => new SelectableValueWrapper<T>(t, x => x.Key, x => x.TextKey, getSymbol));
		

		/// <summary>
		/// Converts the given <paramref name="source"/> to an <see cref="IEnumerable{T}"/> of <see cref="ISelectableValue"/> elements by retrieving the value of <see cref="IKey{TKey}.Key"/> from<br/>
		/// parameter <paramref name="getKey"/> and the name of <see cref="ILocalizedDisplayName.TextKey"/> from <see cref="ILocalizedDisplayName.TextKey"/>.<br/>
		/// Optionally a method retrieving the instance's symbol value can be provided.
		/// </summary>
		/// <typeparam name="T">Generic type <typeparamref name="T"/> must be a reference type and implement interface <see cref="ILocalizedDisplayName"/>. Usually instances implementing <see cref="IMethodEntry"/> are provided.</typeparam>
		/// <param name="source">The objects to convert as an <see cref="IEnumerable{T}"/>.</param>
		/// <param name="getKey">A delegate retrieving the <see cref="IKey{TKey}.Key"/> value of the objects.</param>
		/// <param name="getSymbol">Optional: A delegate retrieving value of <see cref="ISelectableValue.Symbol"/>.</param>
		/// <returns>Returns an <see cref="IEnumerable{ISelectableValue}"/>, decorating the input <see cref="IEnumerable{T}"/>.</returns>
		/// <remarks>
		/// This methods additionally check if <paramref name="source"/> and the produced elements are actually not <see langword="null"/>, using the <see cref="LinqUtility.CheckNull{T}(IEnumerable{T})"/> method.
		/// </remarks>
		public static IEnumerable<ISelectableValue> AsSelectable<T>(this IEnumerable<T> source, Func<T, string> getKey, Func<T, IAttributeSymbol> getSymbol = null) where T : ILocalizedDisplayName
			=> source.CheckNull().ExcludeNullValues().Select(t => new SelectableValueWrapper<T>(t, getKey, x => x.TextKey, getSymbol));
		

		/// <summary>
		/// Converts the given <paramref name="source"/> to an <see cref="IEnumerable{ISelectableValue}"/> of <see cref="ISelectableValue"/> of the given <typeparamref name="T"/>.
		/// By providing the delegate methods to extract the ISelectableValue's Key value and separately the ISelectableValue's TextKey value, this method allows any object
		/// to be used as the source to produce ISelectableValues.
		/// You may also optionally provide a method retrieving the instance's symbol value.
		/// </summary>
		/// <typeparam name="T">Generic type <typeparamref name="T"/> can be any reference type.</typeparam>
		/// <param name="source">The objects to convert as an <see cref="IEnumerable{T}"/>.</param>
		/// <param name="getKey">A delegate retrieving the <see cref="IKey{TKey}.Key"/> value of the <paramref name="source"/> object values.</param>
		/// <param name="getTextKey">A delegate retrieving the <see cref="ILocalizedDisplayName.TextKey"/> value of the <paramref name="source"/> object values.</param>
		/// <param name="getSymbol">Optional: A delegate retrieving value of <see cref="ISelectableValue.Symbol"/>.</param>
		/// <returns>Returns an <see cref="IEnumerable{ISelectableValue}"/>, decorating the input <see cref="IEnumerable{T}"/>.</returns>
		/// <remarks>
		/// This methods additionally check if <paramref name="source"/> and the produced elements are actually not <see langword="null"/>, using the <see cref="LinqUtility.CheckNull{T}(IEnumerable{T})"/> method.
		/// </remarks>
		public static IEnumerable<ISelectableValue> AsSelectable<T>(this IEnumerable<T> source, Func<T, string> getKey, Func<T, string> getTextKey, Func<T, IAttributeSymbol> getSymbol = null)
			=> source.CheckNull().Select(t => t.AsSelectable(getKey, getTextKey, getSymbol));

		/// <summary>
		/// Decorates the given <paramref name="t"/> with an <see cref="ISelectableValue"/> object by retrieving the value of <see cref="IKey{TKey}.Key"/> from<br/>
		/// parameter <paramref name="getKey"/> and the name of <see cref="ILocalizedDisplayName.TextKey"/> from <see cref="ILocalizedDisplayName.TextKey"/>.<br/>
		/// Optionally a method retrieving the instance's symbol value can be provided.
		/// </summary>
		/// <typeparam name="T">Generic type <typeparamref name="T"/> can be any reference type.</typeparam>
		/// <param name="t">The objects to convert as an <typeparamref name="T"/>.</param>
		/// <param name="getKey">A delegate retrieving the <see cref="IKey{TKey}.Key"/> value of the <paramref name="t"/> object value.</param>
		/// <param name="getTextKey">A delegate retrieving the <see cref="ILocalizedDisplayName.TextKey"/> value of the <paramref name="t"/> object's value.</param>
		/// <param name="getSymbol">Optional: A delegate retrieving value of <see cref="ISelectableValue.Symbol"/>.</param>
		/// <returns>Returns an <see cref="ISelectableValue"/>, decorating the input <paramref name="t"/> with the extracted values.</returns>
		/// <example>
		/// <para>//An example using an ISelectableValue object directly as type T.</para>
		/// <para>SelectableValueBase[] allCultureSelectableValues = ExternalServices.GetSupportedCultureInfo().Select(c => new SelectableValueBase(c.Name, c.DisplayName)).ToArray();</para>
		/// <para>IEnumerable{ISelectableValue} availableValues = allCultureSelectableValues.AsSelectable(x => x.Key, x => x.Identifier);</para>
		/// <para></para>
		/// <para>//An example using an ISelectableValue object directly as type T.</para>
		/// <para>IEnumerable{ISelectableValue} availableValues =>
		/// <para>   GetNotLinkedStorables<![CDATA[<UserType>]]>(storage, caption.Context, filterQueryName: MethodQueries.SearchForDataSetHolderReferenceNotLinked)</para>
		/// <para>   .AsSelectable(x => x.Key, x => x.Name);</para>
		/// </example>
		public static ISelectableValue AsSelectable<T>(this T t, Func<T, string> getKey, Func<T, string> getTextKey, Func<T, IAttributeSymbol> getSymbol = null)
			=> new SelectableValueWrapper<T>(t, getKey, getTextKey, getSymbol);

		/// <summary>
		/// Compares the origin keys of the given entities, ensuring both entities hold an origin key.
		/// </summary>
		/// <param name="method">The <see cref="IMethod"/> defining whether keys are compared case insensitive.</param>
		/// <param name="entity1">The first entity.</param>
		/// <param name="entity2">The second entity.</param>
		/// <returns>Returns <see langword="true"/> if both entities are given and their origin keys are equal; <see langword="false"/> otherwise.</returns>
		public static bool CompareOriginKeys(this IMethod method, IEntity entity1, IEntity entity2)
		{
			if (entity1 == null || entity2 == null)
			{
				return false;
			}

			// EnsureOriginKey can assign an origin key to an entity that had none, so this
			// comparison may modify both entities. Two freshly keyed entities will normally
			// compare as unequal.
			return entity1.EnsureOriginKey().OriginKey.Equals(entity2.EnsureOriginKey().OriginKey,
				method.IsCaseInsensitive ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Connects the given <paramref name="connectionShape"/> and its item with the given source and target shapes and their items.
		/// </summary>
		/// <param name="connectionShape">The connection shape.</param>
		/// <param name="sourceShape">The source shape of the connection.</param>
		/// <param name="targetShape">The target shape of the connection.</param>
		public static void ConnectShapes(this IShape connectionShape, IShape sourceShape, IShape targetShape)
		{
			if (connectionShape != null && sourceShape != null && targetShape != null)
			{
				// Item links are set before shape links; both sides are updated so the item model
				// and the diagram agree. Any null argument makes the whole call a no-op rather
				// than a partial connection.
				connectionShape.Item.AddSourceItem(sourceShape.Item);
				connectionShape.Item.AddTargetItem(targetShape.Item);
				connectionShape.AddSourceShape(sourceShape);
				connectionShape.AddTargetShape(targetShape);
			}
		}


		/// <summary>
		/// Checks whether the entity type of the given <paramref name="entity"/> defines the attribute type <paramref name="attributeTypeName"/>.
		/// </summary>
		/// <param name="method">The method.</param>
		/// <param name="entity">The entity.</param>
		/// <param name="attributeTypeName">The attribute type to check for.</param>
		/// <returns>
		///   <c>
		///     <see langword="true" />
		///   </c>
		///   if the entity type of the given <paramref name="entity" /> defines the attribute type <paramref name="attributeTypeName" />; otherwise,
		/// <c>
		///   <see langword="false" />
		/// </c>
		/// .
		/// </returns>
		/// <exception cref="Evvitor.Base.Framework.Exceptions.ParameterException">method</exception>
		/// <exception cref="ParameterException">entity</exception>
		/// <exception cref="ParameterException">attributeTypeName</exception>
		public static bool ContainsAttributeType(this IMethod method, IEntity entity, string attributeTypeName)
		{
			if (method == null)
			{
				throw new ParameterException(nameof(method), nameof(ContainsAttributeType));
			}

			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(ContainsAttributeType));
			}

			if (string.IsNullOrWhiteSpace(attributeTypeName))
			{
				throw new ParameterException(nameof(attributeTypeName), nameof(ContainsAttributeType));
			}

			var entityType = method.FindEntityType(entity);
			if (entityType == null)
			{
				return false;
			}

			return entityType.AttributeTypes.ContainsKey(attributeTypeName);
		}

		/// <summary>
		/// Creates a persistent <see cref="IFontStyle"/> object based on the font style-key given by <paramref name="fontStyleOriginKey"/> to the given <paramref name="storage"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface to retrieve the
		/// font style definition from.</param>
		/// <param name="storage">An <see cref="IStorage"/> object to create the new font style object in.</param>
		/// <param name="fontStyleOriginKey">The internal origin key of the font style. The key has to match a font style defined inside the 'Method.xml' file.</param>
		/// <returns>Returns an <see cref="IFontStyle"/> object built from the definition in the meta data; or null, if <paramref name="storage"/> is null, or a font style definition for the given origin key does not exist.</returns>
		/// <example>
		/// <para>// Create a persistent font style.</para>
		/// <para>IStorage storage = ...;</para>
		/// <para>IMethod method = ...;</para>
		/// <para></para>
		/// <para>IFontStyle fontStyle = method.CreateFontStyle(storage, "FONT_KEY_1");</para>
		/// <para>storage.Commit();</para>
		/// </example>
		public static IFontStyle CreateFontStyle(this IMethod method, IStorage storage, string fontStyleOriginKey)
		{
			if (method == null)
			{
				throw new ArgumentNullException(nameof(method));
			}

			if (storage == null)
			{
				throw new ArgumentNullException(nameof(storage));
			}

			// The persisted set comes from the transient call, which is empty when the style
			// already exists or the key is unknown, so only newly created styles are stored. The
			// returned style may be an existing persistent one or null.
			var returnValue = method.CreateTransientFontStyle(storage, fontStyleOriginKey, out IFontStyle fontStyle);
			storage.StoreWithDependencies(returnValue);
			return fontStyle;
		}

		/// <summary>
		/// Creates a persistent <see cref="IShape"/> object on the <see cref="IDiagram"/> given by <paramref name="diagram"/>
		/// applying the parameters given by <paramref name="itemType"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface to retrieve the
		/// meta data from.</param>
		/// <param name="storage">An <see cref="IStorage"/> object to create the new shape object in.</param>
		/// <param name="itemType">The type of item to be associated with the newly created shape.</param>
		/// <param name="diagram">The diagram the shape should be created on.</param>
		/// <returns>Returns an <see cref="IShape"/> object built from the definition in the meta data.</returns>
		/// <example>
		/// <para>// Create a persistent connection shape.</para>
		/// <para>IStorage storage = ...;</para>
		/// <para>IMethod method = ...;</para>
		/// <para></para>
		/// <para>IShape shape = method.CreateNewConnectionShape(storage, method.ItemTypes["IT_BIKE"], diagram);</para>
		/// <para>storage.Commit();</para>
		/// </example>
		public static IShape CreateNewConnectionShape(this IMethod method, IStorage storage, IItemType itemType,
			IDiagram diagram)
		{
			var returnValue = method.CreateTransientNewConnectionShape(storage, itemType, diagram, out IEnumerable<IStorable> transientStorables);
			storage.StoreWithDependencies(transientStorables);

			return returnValue;
		}

		/// <summary>
		/// Creates a persistent <see cref="IShape"/> object on the <see cref="IDiagram"/> given by <paramref name="diagram"/>
		/// applying the parameters given by <paramref name="shapeType"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface to retrieve the
		/// meta data from.</param>
		/// <param name="storage">An <see cref="IStorage"/> object to create the new shape object in.</param>
		/// <param name="shapeType">The shape type to apply to the new shape.</param>
		/// <param name="diagram">The diagram the shape should be created on.</param>
		/// <param name="zIndex">The <see cref="P:Evvitor.Base.Framework.BusinessObjects.IShape.ZIndex" /> value of the new shape.</param>
		/// <param name="item">The <see cref="IItem"/> to associate to the new shape. If this parameter is used, providing the
		/// item's <see cref="P:Evvitor.Base.Framework.BusinessObjects.IEntity.Type" /> value, this parameter will take precedence.
		/// <para></para>Please also note that this method does not associate the shape to a new item if <paramref name="shapeType"/> defines a connection type.</param>
		/// <returns>Returns an <see cref="IShape"/> object built from the definition in the meta data.</returns>
		/// <example>
		/// <para>// Create a persistent shape.</para>
		/// <para>IStorage storage = ...;</para>
		/// <para>IMethod method = ...;</para>
		/// <para></para>
		/// <para>IShape shape = method.CreateNewShape(storage, method.ItemTypes["IT_BIKE"], diagram);</para>
		/// <para>storage.Commit();</para>
		/// </example>
		public static IShape CreateNewShape(this IMethod method, IStorage storage, IShapeType shapeType, IDiagram diagram, int zIndex = 0, IItem item = null)
		{
			// ToList forces the lazy iterator to run exactly once. Otherwise enumerating it both
			// here and in StoreWithDependencies would create duplicate transient objects.
			List<IStorable> transientStorables = method.CreateTransientNewShape(storage, shapeType, diagram, zIndex, item).ToList();

			var returnValue = transientStorables.OfType<IShape>().FirstOrDefault();

			storage.StoreWithDependencies(transientStorables);
			return returnValue;
		}

		/// <summary>
		/// Creates a persistent <see cref="IShape"/> object on the <see cref="IDiagram"/> given by <paramref name="diagram"/>
		/// applying the parameters given by <paramref name="shapeTypeString"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface to retrieve the
		/// meta data from.</param>
		/// <param name="storage">An <see cref="IStorage"/> object to create the new shape object in.</param>
		/// <param name="shapeTypeString">The shape type to apply to the new shape.</param>
		/// <param name="diagram">The diagram the shape should be created on.</param>
		/// <param name="zIndex">The <see cref="P:Evvitor.Base.Framework.BusinessObjects.IShape.ZIndex" /> value of the new shape.</param>
		/// <param name="item">The <see cref="IItem"/> to associate to the new shape. If this parameter is used, providing the
		/// item's <see cref="P:Evvitor.Base.Framework.BusinessObjects.IEntity.Type" /> value, this parameter will take precedence.
		/// <para></para>Please also note that this method does not associate the shape to a new item if <paramref name="shapeTypeString"/> defines a connection type.</param>
		/// <returns>Returns an <see cref="IShape"/> object built from the definition in the meta data.</returns>
		/// <example>
		/// <para>// Create a persistent shape.</para>
		/// <para>IStorage storage = ...;</para>
		/// <para>IMethod method = ...;</para>
		/// <para></para>
		/// <para>IShape shape = method.CreateNewShape(storage, "SPT_BIKE", diagram);</para>
		/// <para>storage.Commit();</para>
		/// </example>
		public static IShape CreateNewShape(this IMethod method, IStorage storage, string shapeTypeString, IDiagram diagram, int zIndex = 0, IItem item = null)
		{
			var shapeType = method.GetShapeType(shapeTypeString);
			if (shapeType == null)
			{
				throw new ArgumentException("The given shapeTypeString is not a valid shape type of this method.", nameof(shapeTypeString));
			}

			return method.CreateNewShape(storage, shapeType, diagram, zIndex, item);
		}

		/// <summary>
		/// Creates a transient <see cref="IFontStyle"/> object based on the font style-key given by <paramref name="fontStyleOriginKey"/> to the given <paramref name="storage"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface to retrieve the
		/// font style definition from.</param>
		/// <param name="storage">An <see cref="IStorage"/> object to create the new font style object in.</param>
		/// <param name="fontStyleOriginKey">The internal origin key of the font style. The key has to match a font style defined inside the 'Method.xml' file.</param>
		/// <returns>Returns an <see cref="IFontStyle"/> object built from the definition in the meta data; or null, if <paramref name="storage"/> is null, or a font style definition for the given origin key does not exist.</returns>
		/// <example>
		/// <para>// Create a transient font style.</para>
		/// <para>IStorage storage = ...;</para>
		/// <para>IMethod method = ...;</para>
		/// <para></para>
		/// <para>var returnValue = method.CreateTransientFontStyle(storage, "FONT_KEY_1");</para>
		/// <para>storage.StoreWithDependencies(returnValue);</para>
		/// </example>
		public static IEnumerable<IStorable> CreateTransientFontStyle(this IMethod method, IStorage storage,
			string fontStyleOriginKey)
		{
			if (method == null)
			{
				throw new ArgumentNullException(nameof(method));
			}

			return method.CreateTransientFontStyle(storage, fontStyleOriginKey, out _);
		}

		/// <summary>
		/// Creates a 1.:transient <see cref="IFontStyle"/> object based on the font style-key given by <paramref name="fontStyleOriginKey"/> to the given <paramref name="storage"/>.
		/// 2.:The font style-key has to match a font style defined inside the 'Method.xml' file.
		/// 3.:The font is <see langword="out">set </see>parameter <paramref name="fontStyle"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface to retrieve the
		/// font style definition from.</param>
		/// <param name="storage">An <see cref="IStorage"/> object to create the new font style object in.</param>
		/// <param name="fontStyleOriginKey">The internal origin key of the font style. The key has to match a font style defined inside the 'Method.xml' file.</param>
		/// <param name="fontStyle">The <see langword="out">set </see><see cref="IFontStyle"/> object.</param>
		/// <returns>Returns an <see cref="IFontStyle"/> object built from the definition in the meta data; or null, if <paramref name="storage"/> is null, or a font style definition for the given origin key does not exist.</returns>
		/// <example>
		/// <para>// Create a transient font style.</para>
		/// <para>IStorage storage = ...;</para>
		/// <para>IMethod method = ...;</para>
		/// <para></para>
		/// <para>var returnValue = method.CreateTransientFontStyle(storage, "FONT_KEY_1");</para>
		/// <para>storage.StoreWithDependencies(returnValue);</para>
		/// <para></para>
		/// <para>//The <see cref="IFontStyle"/> is retrieved as out parameter. Parameter "fontStyle" is an "out" parameter.</para>
		/// <para>method.CreateTransientFontStyle(Storage, Constants.StorageConstants.FontStylesConstants.FontKey1.Value, out IFontStyle fontStyle);</para>
		/// <para></para>
		/// <para>storage.StoreWithDependencies(returnValue);</para>
		/// </example>
		public static IEnumerable<IStorable> CreateTransientFontStyle(this IMethod method, IStorage storage, string fontStyleOriginKey, out IFontStyle fontStyle)
		{
			if (method == null)
			{
				throw new ArgumentNullException(nameof(method));
			}

			// fontStyle must be assigned on every path because it is an out parameter; null is the
			// result for a blank or unknown key.
			fontStyle = null;
			if (  string.IsNullOrWhiteSpace(fontStyleOriginKey)
			   || method.FontTypes.ContainsKey(fontStyleOriginKey) is false )
			{
				return Enumerable.Empty<IStorable>();
			}

			// Create a new transient font style and set its properties according to the font style type
			var fontType = method.FontTypes[fontStyleOriginKey];

			if (fontType != null)
			{
				// Check for optional read-only transient font style access:
				if (storage is ApplicationLayerStorage currentStorage)
				{
					fontStyle = currentStorage.CreateTransientFontStyle(fontStyleOriginKey);
					return fontStyle.YieldThis<IStorable>();
				}
				
				// Unwrap storage used on method level:
				if (storage is IStorageBacking backing)
				{
					return method.CreateTransientFontStyle(backing.BackingStorage, fontStyleOriginKey, out fontStyle);
				}
			}

			//get cached font style object from local storage first.
			fontStyle = storage.LoadByOriginKey<IFontStyle>(fontStyleOriginKey);

			// fontType null only happens when the dictionary maps the key to null; in that case no
			// new style is built.
			if (fontStyle == null && fontType != null)
			{
				fontStyle = storage.CreateTransientFontStyle();
				fontStyle.OriginKey = fontStyleOriginKey;

				foreach (var cultureFont in fontType.Fonts)
				{
					fontStyle.SetCultureFont(cultureFont.Culture, cultureFont.CreateFontInfo());
				}
			}

			// Only a newly created transient style is handed back for storing; a loaded persistent
			// one yields an empty sequence.
			return (fontStyle?.IsTransient ?? false)
				 ? fontStyle.YieldThis<IStorable>()
				 : Enumerable.Empty<IStorable>();
		}

		/// <summary>
		/// Creates a transient <see cref="IShape"/> object on the <see cref="IDiagram"/> given by <paramref name="diagram"/>
		/// applying the parameters given by <paramref name="itemType"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface to retrieve the
		/// meta data from.</param>
		/// <param name="storage">An <see cref="IStorage"/> object to create the new shape object in.</param>
		/// <param name="itemType">The type of item to be associated with the newly created shape.</param>
		/// <param name="diagram">The diagram the shape should be created on.</param>
		/// <param name="transientStorables">out-Parameter to retrieve all generated transient storable objects.</param>
		/// <returns>
		/// Returns an <see cref="IShape"/> object built from the definition in the meta data.
		/// </returns>
		/// <example>
		/// <para>IItemType itemType = method.ItemTypes.Values.FirstOrDefault(x => x.DefaultKind == ItemKind.CXN);</para>
		/// <para>IStorage storage = ...;</para>
		/// <para>IDiagram diagram = ...;</para>
		/// <para>IShape returnedShape = method.CreateTransientNewConnectionShape(storage, itemType, diagram, out IEnumerable<IStorable> transientStorables);</para>
		/// <para>storage.StoreWithDependencies(transientStorables);</para>
		/// </example>
		public static IShape CreateTransientNewConnectionShape(this IMethod method, IStorage storage,
			IItemType itemType, IDiagram diagram, out IEnumerable<IStorable> transientStorables)
		{
			// Materialised with ToList so the connection item and shape are created only once,
			// even though the sequence is enumerated again below and by the caller.
			transientStorables =
				method.CreateTransientNewConnectionShape(storage, itemType, diagram).ToList();

			var returnValue = (IShape)transientStorables.FirstOrDefault(s => s is IShape);

			return returnValue;
		}

		/// <summary>
		/// Creates a new transient <see cref="IShape"/> object on the <see cref="IDiagram"/> given by <paramref name="diagram"/>
		/// applying the parameters given by <paramref name="itemType"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface to retrieve the
		/// meta data from.</param>
		/// <param name="storage">An <see cref="IStorage"/> object to create the new shape object in.</param>
		/// <param name="itemType">The type of item to be associated with the newly created shape.</param>
		/// <param name="diagram">The diagram the shape should be created on.</param>
		/// <returns>Returns an <see cref="IShape"/> object built from the definition in the meta data.</returns>
		/// <example>
		/// <para>//Retrieve an IItemType with DefaultKind== CXN.</para>
		/// <para>IItemType itemType = method.ItemTypes.Values.FirstOrDefault(x => x.DefaultKind == ItemKind.CXN);</para>
		/// <para>IStorage storage = ...;</para>
		/// <para>IDiagram diagram = ...;</para>
		/// <para>IShape returnedShape = method.CreateTransientNewConnectionShape(storage, itemType, diagram).FirstOrDefault(s => s is IShape);</para>
		/// </example>
		public static IEnumerable<IStorable> CreateTransientNewConnectionShape(this IMethod method, IStorage storage, IItemType itemType, IDiagram diagram)
		{
			// Use reasonable default
			var shapeType = method.FindShapeType(itemType, diagram);

			// This is a lazy iterator: nothing is created until it is enumerated, and every
			// enumeration creates a new item and shape. itemType must not be null because its Name
			// is read here.
			var connectionItem = storage.CreateTransientItem(ItemKind.CXN)
										.EnsureOriginKey()
										.Set(i => i.Type = itemType.Name);

			// The item is yielded before the shape that references it, so storing in sequence
			// order keeps the dependency first.
			yield return connectionItem;

			var returnValue = storage.CreateTransientShape()
									 .EnsureOriginKey()
									 .Set(s => s.Item = connectionItem)
									 ;

			// Without a matching shape type for this diagram, the shape keeps storage defaults and
			// an empty Type.
			if (shapeType != null)
			{
				returnValue.Type = shapeType.Name;
				returnValue.Brush = shapeType.DefaultBrushes.FirstOrDefault();
				returnValue.Pen = shapeType.DefaultPens.FirstOrDefault();
				returnValue.Size = shapeType.DefaultSize;
				returnValue.SourceArrow = shapeType.DefaultSourceArrow;
				returnValue.TargetArrow = shapeType.DefaultTargetArrow;
			}

			returnValue.Diagram = diagram;

			yield return returnValue;
		}

		/// <summary>
		/// Creates a transient <see cref="IShape"/> object on the <see cref="IDiagram"/> given by <paramref name="diagram"/>
		/// applying the parameters given by <paramref name="shapeType"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface to retrieve the
		/// meta data from.</param>
		/// <param name="storage">An <see cref="IStorage"/> object to create the new shape object in.</param>
		/// <param name="shapeType">The shape type to apply to the new shape.</param>
		/// <param name="diagram">The diagram the shape should be created on.</param>
		/// <param name="zIndex">The <see cref="P:Evvitor.Base.Framework.BusinessObjects.IShape.ZIndex" /> value of the new shape.</param>
		/// <param name="item">The <see cref="IItem"/> to associate to the new shape. If this parameter is used, providing the
		/// item's <see cref="P:Evvitor.Base.Framework.BusinessObjects.IEntity.Type" /> value, this parameter will take precedence.
		/// <para></para>Please also note that this method does not associate the shape to a new item if <paramref name="shapeType"/> defines a connection type.</param>
		/// <returns>Returns an <see cref="IShape"/> object built from the definition in the meta data.</returns>
		/// <example>
		/// <para>// Create a transient shape.</para>
		/// <para>IStorage storage = ...;</para>
		/// <para>IMethod method = ...;</para>
		/// <para></para>
		/// <para>//You probably want to use IEnumerable's First-Method or similar.</para>
		/// <para>IShape shape = method.CreateTransientNewShape(storage, method.ItemTypes["IT_BIKE"], diagram);</para>
		/// </example>
		public static IEnumerable<IStorable> CreateTransientNewShape(this IMethod method, IStorage storage,
			IShapeType shapeType, IDiagram diagram, int zIndex = 0, IItem item = null)
		{
			// Also a lazy iterator; enumerate once, for example via ToList, or each pass creates
			// another item and shape.
			var itemType = method.FindItemType(shapeType, diagram?.Type);
			if (item == null)
			{
				// With no item type found, the item gets kind UNDEFINED and a null Type instead of
				// failing.
				item = storage.CreateTransientItem(itemType?.DefaultKind ?? ItemKind.OBJ)
							  .Set(i => i.Type = itemType?.Name);
				yield return item;

				// The new item is named after the shape type's localized display name, written to
				// the naming attribute shared by item type and shape type, or the fallback from
				// GetDefaultAttributeType.
				string attributeType = shapeType.GetDefaultAttributeType(itemType);
				foreach (var storable in item.SetTransientAttributeValue(attributeType, culture: null,
					value: shapeType.GetLocalizedDisplayName(storage, CultureInfo.CurrentUICulture)))
				{
					yield return storable;
				}
			}

			var returnValue = storage.CreateTransientShape()
									 .EnsureOriginKey()
									 .Set(nv => method.SetShapeFromShapeType(nv, shapeType))
									 .Set(s => s.Item = item.EnsureOriginKey())
									 .Set(s => s.Diagram = diagram)
									 .Set(s => s.ZIndex = zIndex)
									 ;

			yield return returnValue;
		}

		/// <summary>
		/// Ensures, that the given or created <see cref="IItem"/> is a valid <see cref="IItem"/> of the given <see cref="IShape"/>.
		/// </summary>
		/// <param name="method">The interface implementation of this diagram type.</param>
		/// <param name="shape">The <see cref="IShape"/> object reference assigned to the new <see cref="IItem"/>.</param>
		/// <param name="item">Optional <see cref="IItem"/> for the <paramref name="shape"/>.</param>
		/// <returns>Returns the given <paramref name="shape"/> holding a new <see cref="IItem"/> object reference.</returns>
		/// <remarks>If the <see cref="IShape"/> parameter has already a valid <see cref="IItem"/> reference, that object is used, and no new <see cref="IItem"/> object is created.</remarks>
		public static IShape EnsureShapeItem(this IMethod method, IShape shape, IItem item = null)
		{
			if (method == null || shape == null)
			{
				return null;
			}

			IStorage storage = shape.Storage;

			// An existing item is never replaced, and shapes whose Type is not a known shape type
			// are left without an item.
			if ( shape.Item == null
				&& method.ShapeTypes.TryGetValue(shape.Type, out IShapeType shapeType) )
			{
				// itemType is dereferenced without a null check, so this assumes every shape type
				// belongs to some item type.
				IItemType itemType = method.FindItemType(shapeType);
				if (item == null)
				{
					// The transaction only wraps the creation of the transient item; the item is
					// not stored here, only linked to the shape.
					using (var transaction = new TransactionScope(storage) )
					{
						item = storage.CreateTransientItem(itemType.DefaultKind)
									.Set(i => i.Type = itemType.Name);

						transaction.Commit();
					}
				}

				shape.Item = item;
			}

			return shape;
		}

		/// <summary>
		/// Takes a collection of <see cref="RelatedContextBase"/> objects and returns only those, which aren't an <see cref="IRelationAttributeContext"/>
		/// using the given <paramref name="attributeTypes"/> as relation attributes.
		/// </summary>
		/// <param name="contexts">The collection of context objects to filter with.</param>
		/// <param name="attributeTypes">The attribute types of the <see cref="IRelationAttributeContext"/> to exclude.</param>
		/// <returns>Returns a <see cref="IEnumerable{RelatedContextBase}"/> of all those context objects, not being an <see cref="IRelationAttributeContext"/> using the given <paramref name="attributeTypes"/>.</returns>
		/// <example>
		/// <para>var relatedContexts = facetViewProperties.Select(fvp => fvp.GroupItem)<br/>
		///		.OfType<![CDATA[<RelatedContextBase>()]]><br/>
		///		.Where(x => x.IsOfKindType(method, entity, KindType.Required))<br/>
		///		.ExcludeContextsWithRelationAttributes(new string[] { <see cref="FacetConstants.FacetViewPropertiesConstants.AT_ASSIGN_TYPE.Value"/> });</para>
		/// </example>
		public static IEnumerable<RelatedContextBase> ExcludeContextsWithRelationAttributes(IEnumerable<RelatedContextBase> contexts, IEnumerable<string> attributeTypes)
		{
			// IsEmpty enumerates the sequence, so a lazy source is evaluated more than once by
			// this method.
			if (contexts.IsEmpty())
			{
				return Enumerable.Empty<RelatedContextBase>();
			}

			if (attributeTypes.IsEmpty())
			{
				return contexts;
			}

			// Exclude all those contexts using one of the given attribute types as relation attribute.
			return
				contexts.Where(c =>
							   !(c is IRelationAttributeContext ctx) ||
							   !ctx.RelationAttribute.In(attributeTypes));
		}


		/// <summary>
		/// Searches within this <see cref="IDiagram"/> for a connection <see cref="IShape"/> between the given <paramref name="sourceShape"/> and <paramref name="targetShape"/>.
		/// </summary>
		/// <param name="diagram">This <see cref="IDiagram"/>.</param>
		/// <param name="sourceShape">The <see cref="IShape"/> object to search the source shape connection for.</param>
		/// <param name="targetShape">The <see cref="IShape"/> object to search the target shape connection for.</param>
		/// <returns>Returns an <see cref="IShape"/> object that matches the given <paramref name="sourceShape"/> and <paramref name="targetShape"/>.<br/>
		/// Returns <see langword="null"/> if <paramref name="diagram"/> is <see langword="null"/> or no matching <see cref="IShape"/> could be found.</returns>
		public static IShape FindConnectionShape(this IDiagram diagram, IShape sourceShape, IShape targetShape)
		{
			if (diagram == null || sourceShape == null || targetShape == null )
			{
				return null;
			}

			var shapes = diagram.GetShapes();

			// Matching is by origin key, not by reference, so shapes reloaded as other instances
			// are still found. Only the first matching shape is returned when several connect the
			// same pair.
			var returnvalue = shapes
				.Where(s => s.GetSourceShapes().Where(conSource => conSource.OriginKey == sourceShape.OriginKey).Count() > 0
							&&  s.GetTargetShapes().Where(conTarget => conTarget.OriginKey == targetShape.OriginKey).Count() > 0)
						.FirstOrDefault();

			return returnvalue;
		}


		/// <summary>
		/// Finds the <see cref="IEntityType"/> of the <see cref="ProxyBase.PrimaryEntity"/>, if any <paramref name="proxy"/> is given; <see langword="null"/> otherwise.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface.</param>
		/// <param name="proxy">The <see cref="ProxyBase"/>.</param>
		/// <returns>Returns the <see cref="IEntityType"/> of <see cref="ProxyBase.PrimaryEntity"/>, if any <paramref name="proxy"/> is given; <see langword="null"/> otherwise.</returns>
		public static IEntityType FindEntityType(this IMethod method, ProxyBase proxy)
			=> method.FindEntityType(proxy.PrimaryEntity);

		/// <summary>
		/// Finds the <see cref="IEntityType"/> of the given <paramref name="entity"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface.</param>
		/// <param name="entity">Any <see cref="IEntity"/>.</param>
		/// <returns>Returns the <see cref="IEntityType"/> of the given <paramref name="entity"/>; null otherwise.</returns>
		public static IEntityType FindEntityType(this IMethod method, IEntity entity)
			=> method.FindEntityType(entity?.Type);

		/// <summary>
		/// Finds the <see cref="IEntityType"/> for the given string identifier.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface.</param>
		/// <param name="typeString">The type string.</param>
		/// <returns>
		/// Returns the <see cref="IEntityType"/> for the given string identifier.
		/// </returns>
		public static IEntityType FindEntityType(this IMethod method, string typeString)
		{
			if (method == null)
			{
				return null;
			}

			if (string.IsNullOrWhiteSpace(typeString))
			{
				return null;
			}

			// The conditional returns result unchanged in both branches; a missing key yields null
			// from GetValue.
			var result = method.EntityTypesByTypeString.GetValue(typeString);
			return result != null ? result : null;
		}

		/// <summary>
		/// Finds a <see cref="IItemType"/> that contains the shape type defined by <paramref name="shapeTypeName"/>.
		/// </summary>
		/// <param name="shapeTypeName">The type of the shape to find the item type for.</param>
		/// <returns>Returns the found <see cref="IItemType"/> object or <see langword="null"/> if the type could not be found.</returns>
		public static IItemType FindItemType(this IMethod method, string shapeTypeName)
		{
			if (method == null || string.IsNullOrWhiteSpace(shapeTypeName))
			{
				return null;
			}

			var returnValue = method.ItemTypes.Values.FirstOrDefault(i => i.ShapeTypes.ContainsKey(shapeTypeName));

			return returnValue;
		}

		/// <summary>
		/// Finds the <see cref="IItemType" /> whose <see cref="ShapeRef.IsStructureBuilding">shape mapping</see> in <paramref name="diagramType"/> is structure building.
		/// </summary>
		/// <param name="method">Interface to the current Method.</param>
		/// <param name="shapeType">The <see cref="IShapeType"/> to search with.</param>
		/// <param name="diagramType">The diagram type to search in.</param>
		/// <returns>Returns the <see cref="IItemType" /> whose <see cref="ShapeRef.IsStructureBuilding">shape mapping</see> in <paramref name="diagramType" /> is structure building or null if there is no such item type.</returns>
		/// <remarks>This is the converse method to <see cref="this.FindShapeType(IItemType, IDiagram)"/>.</remarks>
		public static IItemType FindItemType(this IMethod method, IShapeType shapeType, string diagramType)
			=> method?.FindItemType(shapeType?.Name, diagramType);

		/// <summary>
		/// Finds the <see cref="IItemType" /> whose <see cref="ShapeRef.IsStructureBuilding">shape mapping</see> in <paramref name="diagramType"/> is structure building.
		/// </summary>
		/// <param name="method">Interface to the current Method.</param>
		/// <param name="shapeType">The <see cref="IShapeType.Key"/> to search with.</param>
		/// <param name="diagramType">The diagram type to search in.</param>
		/// <returns>Returns the <see cref="IItemType" /> whose <see cref="ShapeRef.IsStructureBuilding">shape mapping</see> in <paramref name="diagramType" /> is structure building or null if there is no such item type.</returns>
		/// <remarks>This is the converse method to <see cref="this.FindShapeType(IItemType, IDiagram)"/>.</remarks>
		public static IItemType FindItemType(this IMethod method, string shapeType, string diagramType)
		{
			if (method == null || shapeType == null || string.IsNullOrWhiteSpace(diagramType) )
			{
				return null;
			}

			// When several item types map the same shape type in this diagram type, the first in
			// dictionary order wins.
			var result = method.ItemTypes.Values.FirstOrDefault(
					i => i.DiagramMappings.TryGetValue(diagramType, out var mappings) && mappings.Shapes.ContainsKey(shapeType)
				);

			return result;
		}

		/// <summary>
		/// Finds the internal <see cref="IItemType"/> of the given <see cref="IShapeType.Key"/>.
		/// </summary>
		/// <param name="method">Interface to the current Method.</param>
		/// <param name="shapeType">The <see cref="IShapeType"/> to search with.</param>
		/// <returns>Returns the <see cref="IItemType"/>.</returns>
		public static IItemType FindItemType(this IMethod method, IShapeType shapeType)
			=> method.FindItemType(shapeType?.Name);

		/// <summary>
		/// Finds the <see cref="IShapeType" /> for the given <paramref name="itemType"/>, whose <see cref="ShapeRef.IsStructureBuilding" /> in <paramref name="diagram"/> is structure building.
		/// </summary>
		/// <param name="diagram">The diagram to search in.</param>
		/// <param name="itemType">The <see cref="IItemType"/> to search with.</param>
		/// <returns>Returns the <see cref="IShapeType" /> for the given <paramref name="itemType" /> or null if there is no such shape type.</returns>
		/// <remarks>This is the converse method to <see cref="FindItemType(IMethod, IShapeType, string)"/>.</remarks>
		public static IShapeType FindShapeType(this IMethod method, IItemType itemType, IDiagram diagram)
		{
			if (method == null || diagram == null || itemType == null)
			{
				return null;
			}

			return method.FindShapeType(itemType, diagram.Type);
		}

		/// <summary>
		/// Finds the <see cref="IShapeType" /> for the given <paramref name="item"/>, whose structure building <see cref="ShapeRef.IsStructureBuilding"/> in <paramref name="diagram"/> is <see langword="true"/>.
		/// </summary>
		/// <param name="item">The item to search with.</param>
		/// <param name="diagram">The diagram to search in.</param>
		/// <returns>Returns the <see cref="IShapeType" /> for the given <paramref name="item" /> or <see langword="null"/> if there is no such shape type.</returns>
		/// <remarks>This is the converse method to <see cref="this.FindItemType(IShapeType, string)"/>.</remarks>
		public static IShapeType FindShapeType(this IMethod method, IItem item, IDiagram diagram)
		{
			if (method == null || item == null || diagram == null || !method.ItemTypes.ContainsKey(item.Type))
			{
				return null;
			}

			var itemType = method.ItemTypes[item.Type];
			return method.FindShapeType(itemType, diagram.Type);
		}

		/// <summary>
		/// Finds the <see cref="IShapeType" /> for the given diagram and item type,<br/>
		/// whose structure building <see cref="ShapeRef.IsStructureBuilding" /> in <paramref name="diagramType" /> is <see langword="true"/>.
		/// </summary>
		/// <param name="method">The method.</param>
		/// <param name="itemType">The item type to search with.</param>
		/// <param name="diagramType">The diagram type to search in.</param>
		/// <returns>Returns the <see cref="IShapeType" /> for the given item type and diagram type or null if there is no such shape type.</returns>
		/// <remarks>This is the converse method to <see cref="this.FindItemType(IShapeType, string)"/>.</remarks>
		public static IShapeType FindShapeType(this IMethod method, IItemType itemType, string diagramType)
			=> method?.FindShapeTypes(itemType, diagramType)?.FirstOrDefault();

		/// <summary>
		/// Finds all known <see cref="IShapeType" /> for the given <paramref name="item"/>.
		/// </summary>
		/// <param name="item">The item to search with.</param>
		/// <param name="diagram">The diagram to search in.</param>
		/// <returns>Returns all known <see cref="IShapeType" /> for the given <paramref name="item" /> or null if there are no such shape types known.</returns>
		/// <remarks>This is the converse method to <see cref="this.FindItemType(IShapeType, string)"/>.</remarks>
		public static IEnumerable<IShapeType> FindShapeTypes(this IMethod method, IItem item, IDiagram diagram)
		{
			if (method == null || item == null || diagram == null || !method.ItemTypes.ContainsKey(item.Type))
			{
				return null;
			}

			var itemType = method.ItemTypes[item.Type];
			return method.FindShapeTypes(itemType, diagram.Type);
		}

		/// <summary>
		/// Finds all known <see cref="IShapeType" /> for the given diagram and item type.
		/// </summary>
		/// <param name="method">The method.</param>
		/// <param name="itemType">The item type to search with.</param>
		/// <param name="diagram">The diagram to search in.</param>
		public static IEnumerable<IShapeType> FindShapeTypes(this IMethod method, IItemType itemType, IDiagram diagram)
		{
			if (method == null || diagram == null || itemType == null)
			{
				return Enumerable.Empty<IShapeType>();
			}

			return method.FindShapeTypes(itemType, diagram.Type);
		}

		/// <summary>
		/// Finds all <see cref="IShapeType" /> for the given diagram and item type,<br/>
		/// whose structure building <see cref="ShapeRef.IsStructureBuilding" /> in <paramref name="diagramType" /> is <see langword="true"/>.
		/// </summary>
		/// <param name="method">The method.</param>
		/// <param name="itemType">The item type to search with.</param>
		/// <param name="diagramType">The diagram type to search in.</param>
		/// <returns>Returns all <see cref="IShapeType" /> for the given item type and diagram type or an empty collection if there are no such shape types known.</returns>
		/// <remarks>This is the converse method to <see cref="this.FindItemType(IShapeType, string)"/>.</remarks>
		public static IEnumerable<IShapeType> FindShapeTypes(this IMethod method, IItemType itemType, string diagramType)
		{
			if (method == null || diagramType == null || itemType == null)
			{
				return Enumerable.Empty<IShapeType>();
			}

			if (!itemType.DiagramMappings.TryGetValue(diagramType, out var diagramMapping))
			{
				return Enumerable.Empty<IShapeType>();
			}

			// The indexer assumes every shape key in a diagram mapping exists in ShapeTypes; an
			// unknown key throws on enumeration, which is deferred.
			return diagramMapping.Shapes.Select(sr => method.ShapeTypes[sr.Key]);
		}

		/// <summary>
		/// Retrieves the dictionary of attribute type keys which refer to related or linked entities.<br/>
		/// It also contains keys of the current application attribute mappings. The boolean value is <see langword="true"/> if the attribute value encodes a sort order, otherwise it represents related or linked values.
		/// It can be used to retrieve the referenced entities for corresponding attributes.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		public static Dictionary<string, bool> GetAllRelatingAttributeTypes(this IMethod method)
		{
			// Union removes duplicate key/flag pairs, but a key listed both as sorted and unsorted
			// survives twice and makes ToDictionary throw.
			return
				method.AttributeTypesByDataType.GetValue(AttributeDataType.Related).CheckNull()
					  .Select(t => new { t.Key, Sorted = false })
					  .Union(
						 method.AttributeTypesByDataType.GetValue(AttributeDataType.LinkedEntity).CheckNull()
							   .Select(t => new { t.Key, Sorted = false })
							  )
					  .Union(
						 method.AttributeTypesByDataType.GetValue(AttributeDataType.OrderedRelated).CheckNull()
							   .Select(t => new { t.Key, Sorted = true })
							  )
					  .Union(
						 Evvitor.Base.Framework.Storage.StorageAttributes.ApplicationAttributeTypeMappings
							  .Where(kvp => kvp.Value.DataType == AttributeDataType.Related
											|| kvp.Value.DataType == AttributeDataType.LinkedEntity)
							  .Select(kvp => new { kvp.Value.Key, Sorted = false })
							  )
					  .ToDictionary(o => o.Key, o => o.Sorted)
				;
		}


		/// <summary>
		/// Gets the <see cref="IAttributeType"/> behind <paramref name="key"/> or throws if it can't be found.
		/// </summary>
		/// <param name="method">The <see cref="IMethod"/> to search within.</param>
		/// <param name="key">The key of the attribute type.</param>
		/// <returns>Returns the found attribute type behind <paramref name="key"/>.</returns>
		public static IAttributeType GetAttributeType(this IMethod method, string key)
		{
			// Unlike TryGetAttributeType, a missing key throws here instead of returning null.
			if (!method.AttributeTypes.TryGetValue(key, out IAttributeType attributeType))
			{
				throw new ApplicationLayerStorage.MissingMethodEntryException<IAttributeType>(key);
			}

			return attributeType;
		}

		/// <summary>
		/// Gets the <see cref="IAttributeType"/> behind <paramref name="attributeTypeRef"/>.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="attributeTypeRef">The <see cref="AttributeTypeRef" /> defining the searched attribute type.</param>
		/// <returns>Returns the attribute type behind <paramref name="attributeTypeRef"/> or <see langword="null"/> if it can't be found.</returns>
		public static IAttributeType GetAttributeTypeFromRef(this IMethod method, AttributeTypeRef attributeTypeRef)
		{
			if (method == null)
			{
				throw new ParameterException(nameof(method), nameof(GetAttributeTypeFromRef));
			}

			if (attributeTypeRef == null)
			{
				throw new ParameterException(nameof(attributeTypeRef), nameof(GetAttributeTypeFromRef));
			}

			// The Try result is ignored on purpose: an unknown key returns null rather than
			// throwing.
			method.TryGetAttributeType(attributeTypeRef.Key, out var returnValue);
			return returnValue;
		}

		/// <summary>
		/// Gets an attribute type reference for the given entity and attribute type name.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="entity">The entity.</param>
		/// <param name="attributeTypeName">The name of the attribute type.</param>
		/// <returns>Returns the attribute type reference based on the provided parameters.</returns>
		/// <example>
		/// <para>// Access to the xml configuration representing all kind of attributes on all entity types.</para>
		/// <para>var method = caption.Method;</para>
		/// <para> // We need this to retrieve the AttributeTypeRef by key for AT_TASKPOOL</para>
		/// <para>var taskPoolEntity = item.GetAttribute&lt;IEntity&gt;("AT_TASKPOOL");</para>
		/// <para>AttributeTypeRef atTaskPoolAttrRef = method.GetAttributeTypeRef(taskPoolEntity, "AT_TASKPOOL");</para>
		/// </example>
		public static AttributeTypeRef GetAttributeTypeRef(this IMethod method, IEntity entity, string attributeTypeName)
		{
			if (method == null)
			{
				throw new ParameterException(nameof(method), nameof(GetAttributeTypeRef));
			}

			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(GetAttributeTypeRef));
			}

			if (string.IsNullOrWhiteSpace(attributeTypeName))
			{
				throw new ParameterException(nameof(attributeTypeName), nameof(GetAttributeTypeRef));
			}

			var entityType = method.FindEntityType(entity);
			if (entityType == null)
			{
				return null;
			}

			return entityType.OrderedAttributeTypes.FirstOrDefault(a => a.Key == attributeTypeName);
		}

		/// <summary>
		/// Gets an attribute type reference for the given entity type string and attribute type name.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="entityTypeString">The type string of the entity to receive the attribute type reference for.</param>
		/// <param name="attributeTypeName">The name of the attribute type.</param>
		/// <returns>Returns the attribute type reference based on the provided parameters.</returns>
		/// <example>
		/// <para>// Access to the xml configuration representing all kind of attributes on all entity types.</para>
		/// <para>var method = caption.Method;</para>
		/// <para>AttributeTypeRef atTaskPoolAttrRef = method.GetAttributeTypeRef(item.Type, "AT_TASKPOOL");</para>
		/// </example>
		public static AttributeTypeRef GetAttributeTypeRef(this IMethod method, string entityTypeString, string attributeTypeName)
		{
			if (method == null)
			{
				throw new ParameterException(nameof(method), nameof(GetAttributeTypeRef));
			}

			if (string.IsNullOrWhiteSpace(entityTypeString))
			{
				throw new ParameterException(nameof(entityTypeString), nameof(GetAttributeTypeRef));
			}

			if (string.IsNullOrWhiteSpace(attributeTypeName))
			{
				throw new ParameterException(nameof(attributeTypeName), nameof(GetAttributeTypeRef));
			}

			var entityType = method.FindEntityType(entityTypeString);
			if (entityType == null)
			{
				return null;
			}

			return entityType.OrderedAttributeTypes.FirstOrDefault(a => a.Key == attributeTypeName);
		}

		/// <summary>
		/// Provides an iterator allowing it to expose the strings located
		/// in the defined attributes. The given metadata ensures that the held texts are resolvable.<br/>
		/// It provides aggregated <see cref="Tuple{T1, T2}"/> objects holding the actual attribute type
		/// reference, as well as the according attribute type definition.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="entity">The entity providing the attribute types and references.</param>
		/// <example>
		/// <para>// Get all attributes and their respective types defined on storable item.</para>
		/// <para>IEnumerable{<see cref="Tuple{T1, T2}"/>[AttributeTypeRef, IAttributeType] attrAttrTypeRefs = context.Method.GetAttributeTypesAndRefs(item);</para>
		/// <para>foreach (var typeRef in attrAttrTypeRefs)</para>
		/// <para>{</para>
		/// <para>	Tuple{AttributeTypeRef, IAttributeType} typeTuple = typeRef;</para>
		/// <para>	AttributeTypeRef attrTypeRef = typeTuple.Item1; // Attribute reference</para>
		/// <para>	IAttributeType attrType = typeTuple.Item2; // Attribute type</para>
		/// <para>	</para>
		/// <para>	if(attrType.IsTemplateable)</para>
		/// <para>	{</para>
		/// <para>		...</para>
		/// <para>	}</para>
		/// <para>}</para>
		/// </example>
		public static IEnumerable<Tuple<AttributeTypeRef, IAttributeType>> GetAttributeTypesAndRefs(this IMethod method, IEntity entity)
		{
			if (method == null || entity == null)
			{
				return null;
			}

			var entityType = method.FindEntityType(entity);
			if (entityType == null)
			{
				return null;
			}

			var attributeTypes = entityType.OrderedAttributeTypes;
			if (attributeTypes == null)
			{
				return null;
			}

			// The projection is deferred, so GetAttributeType runs and may throw for an unknown
			// key only when the result is enumerated.
			return attributeTypes.Select(t => new Tuple<AttributeTypeRef, IAttributeType>(t, method.GetAttributeType(t.Key)));
		}

		/// <summary>
		/// Looks for a connection <see cref="IItemType"/> between the given <paramref name="item1"/> and <paramref name="item2"/>.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> object providing the meta data.</param>
		/// <param name="item1">One item of the connection.</param>
		/// <param name="item2">Another item of the connection.</param>
		/// <param name="sourceItem">The source <see cref="IItem"/>.</param>
		/// <param name="targetItem">The target <see cref="IItem"/>.</param>
		/// <param name="existingConnection">Contains the existing connection item, if any.</param>
		/// <param name="connectionItemTypeFilter">Optional itemTypeName filter, for any connection item to be found</param>
		/// <param name="direction">The <see cref="Direction"/> for the connection search.<br/>Example: <see cref="Direction.Source"/> will only look for connections between <paramref name="item1"/> as source and <paramref name="item2"/> as target, but not vice versa.</param>
		public static IItemType GetConnection(this IMethod method, IItem item1, IItem item2, out IItem sourceItem,
											  out IItem targetItem, out IItem existingConnection,
											  Func<IItemType, bool> connectionItemTypeFilter = null,
											  Direction direction = Direction.Both)
		{
			if (method == null)
			{
				throw new ParameterException(nameof(method), nameof(GetConnection));
			}

			if (item1 == null)
			{
				throw new ParameterException(nameof(item1), nameof(GetConnection));
			}

			if (item2 == null)
			{
				throw new ParameterException(nameof(item2), nameof(GetConnection));
			}

			// The stored connection is searched first, so a connection that already exists wins
			// over any type allowed by the metadata.
			var sources = GetItemConnections(item1, item2, connectionItemTypeFilter, direction);

			// Take the first one, if any
			existingConnection = sources.FirstOrDefault();

			// Get the connection's ItemType according the meta data, or null
			var connectionItemType = method.GetItemType(existingConnection?.Type);

			// Source and target are read from the stored connection, so they may be swapped
			// relative to item1 and item2.
			sourceItem = existingConnection?.GetSourceItems().FirstOrDefault();
			targetItem = existingConnection?.GetTargetItems().FirstOrDefault();

			// Return the connection's ItemType according the meta data, if it exists
			if (existingConnection != null && connectionItemType != null)
			{
				return connectionItemType;
			}

			// Look up the connection's ItemType with item1 as source first
			if (direction.In(Direction.Target, Direction.Both))
			{
				var itemTypes = method.ItemTypes.Values.Where(i =>
															   (  i.DefaultKind == ItemKind.CXN
															   && i.OrderedConnections.Any(c =>
																							c.SourceKey == item1.Type &&
																							c.TargetKey == item2.Type)) &&
															   (connectionItemTypeFilter == null ||
																connectionItemTypeFilter(i)) );

				if (itemTypes.IsNotEmpty())
				{
					var itemType = itemTypes.First();
					sourceItem = item1;
					targetItem = item2;
					return itemType;
				}
			}

			if (direction.In(Direction.Source, Direction.Both))
			{
				var itemTypes = method.ItemTypes.Values.Where(i =>
															   (  i.DefaultKind == ItemKind.CXN
															        && i.OrderedConnections.Any(c =>
																							c.SourceKey == item2.Type &&
																							c.TargetKey == item1.Type)) &&
															   (connectionItemTypeFilter == null ||
																connectionItemTypeFilter(i)) );

				if (itemTypes.IsNotEmpty()
						&& direction.In(Direction.Source, Direction.Both))
				{
					var itemType = itemTypes.First();
					sourceItem = item2;
					targetItem = item1;
					return itemType;
				}
			}

			// The out values are reset, because the lines above may have filled them from an
			// untyped existing connection.
			sourceItem = null;
			targetItem = null;
			return null;
		}

		/// <summary>
		/// Retrieves the default attribute type for the given shape type and item type.<br/>
		/// First it tries to find the key of that naming <see cref="T:Evvitor.Base.Framework.Method.AttributeTypeRef" />, which exists both in <paramref name="itemType" /> and <paramref name="shapeType" />.
		/// </summary>
		/// <param name="shapeType">Shape type to take <see cref="T:Evvitor.Base.Framework.Method.AttributeDisplay" />s from as candidates.</param>
		/// <param name="itemType">Item type to take <see cref="T:Evvitor.Base.Framework.Method.AttributeTypeRef" />s candidates.</param>
		/// <returns>
		/// Returns the key of the default attribute type; the first attribute display type of <paramref name="shapeType"/> or "AT_NAME" as fallback.
		/// </returns>
		/// <example>
		/// <para>//The property "method" retrieves the current IMethod object.</para>
		/// <para>IStorage storage = shape.Storage;</para>
		/// <para>if (shape.Item == null && method.ShapeTypes.TryGetValue(shape.Type, out var shapeType) )</para>
		/// <para>{</para>
		/// <para>	var itemType = method.FindItemType(shapeType);</para>
		/// <para>	if (item == null)</para>
		/// <para>	{</para>
		/// <para>		item = storage.CreateTransientItem(itemType.DefaultKind)</para>
		/// <para>					.Set(i => i.Type = itemType.Name)</para>
		/// <para>					.Set(i => i.Attributes.Set(</para>
		/// <para>						shapeType.GetDefaultAttributeType(itemType),</para>
		/// <para>						shapeType.GetLocalizedDisplayName(storage)));</para>
		/// <para>	}</para>
		/// <para>}</para>
		/// </example>
		public static string GetDefaultAttributeType(this IShapeType shapeType, IItemType itemType)
		{
			// Priority: the first naming attribute of the item type that the shape type also
			// displays, then the shape type's first display, then AT_NAME. For example, with
			// naming attributes AT_TITLE and AT_NAME and displays AT_NAME and AT_DESC, the result
			// is AT_NAME.
			return
					itemType?.GetNamingAttributes().FirstOrDefault(n => shapeType.DefaultAttributeDisplay.Any(a => a.Type == n.Key))?.Key
						?? ( shapeType?.DefaultAttributeDisplay?.Length > 0
					 ? shapeType.DefaultAttributeDisplay.First().Type
					 : "AT_NAME" );
		}

		/// <summary>
		/// Retrieves the corresponding <see cref="ShapeRef" /> for the provided <paramref name="shape" /> using the current <see cref="P:Evvitor.Base.Framework.BusinessObjects.IShape.Diagram" />.
		/// </summary>
		/// <param name="method">The current <see cref="IMethod" />.</param>
		/// <param name="shape">The <see cref="IShape" /> to receive the <see cref="ShapeRef" /> for.</param>
		/// <param name="diagramMapping">[Output] The found diagram mapping matching the shapes.</param>
		/// <returns>
		/// Returns the <see cref="ShapeRef" />.
		/// </returns>
		public static ShapeRef GetDiagramShapeReference(this IMethod method, IShape shape, out DiagramMapping diagramMapping)
			=> GetDiagramShapeReference(method, shape?.Diagram?.Type, shape?.Type, out diagramMapping);

		/// <summary>
		/// Retrieves the corresponding <see cref="ShapeRef" /> for the provided <paramref name="shape" /> using the current <see cref="P:Evvitor.Base.Framework.BusinessObjects.IShape.Diagram" />.
		/// </summary>
		/// <param name="method">The current <see cref="IMethod" />.</param>
		/// <param name="shape">The <see cref="IShape" /> to receive the <see cref="ShapeRef" /> for.</param>
		public static ShapeRef GetDiagramShapeReference(this IMethod method, IShape shape)
		{
			return GetDiagramShapeReference(method, shape, out var _);
		}

		/// <summary>
		/// Retrieves the corresponding <see cref="ShapeRef" /> for the diagram's type behind <paramref name="diagramType" />.
		/// </summary>
		/// <param name="method">The current <see cref="IMethod" />.</param>
		/// <param name="diagramType">The diagram type string referring to an <see cref="IDiagramType"/>.</param>
		/// <param name="type">The value of <see cref="F:Evvitor.Base.Framework.BusinessObjects.IShape.Type" />.</param>
		/// <returns>
		/// Returns the <see cref="ShapeRef" />.
		/// </returns>
		public static ShapeRef GetDiagramShapeReference(this IMethod method, string diagramType, string type)
		{
			return GetDiagramShapeReference(method, diagramType, type, out var _);
		}

		/// <summary>
		/// Retrieves the <see cref="IDiagramType"/> behind the given <paramref name="diagram"/> reference according to the given implementation of the <see cref="IMethod"/> meta data structure.<br/>
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface.</param>
		/// <param name="diagram">Diagram for which the type is to be retrieved.</param>
		/// <returns>Returns an <see cref="IDiagramType"/> object if the <paramref name="diagram"/>'s type exists within the given implementation of the <see cref="IMethod"/> meta data structure; <see langword="null"/> otherwise.</returns>
		public static IDiagramType GetDiagramType(this IMethod method, IDiagram diagram)
			=> diagram is not null ? method.GetDiagramType(diagram.Type) : null;

		/// <summary>
		/// Retrieves the <see cref="IDiagramType"/> behind the given <paramref name="diagramTypeName"/> according to the given implementation of the <see cref="IMethod"/> meta data structure.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface.</param>
		/// <param name="diagramTypeName">Name of the type of the diagram for which the type is to be retrieved.</param>
		/// <returns>Returns an <see cref="IDiagramType"/> object if <paramref name="diagramTypeName"/> exists within the given implementation of the <see cref="IMethod"/> meta data structure; <see langword="null"/> otherwise.</returns>
		public static IDiagramType GetDiagramType(this IMethod method, string diagramTypeName)
		{
			IDiagramType returnValue = null;

			// Empty names return null directly, because a dictionary lookup with a null key would
			// throw.
			if (string.IsNullOrEmpty(diagramTypeName) is false)
				method.DiagramTypes.TryGetValue(diagramTypeName, out returnValue);

			return returnValue;
		}

		/// <summary>
		/// Returns the System.Type of the BusinessObject which is represented by this Type.
		/// </summary>
		/// <returns>Returns the System.Type of the BusinessObject which is represented by this Type. Such as IUser, IUserGroup, IDiagram, IFile or IItem.</returns>
		public static Type GetEntityType(this IEntityType entityType)
		{
			if (entityType == null)
			{
				return null;
			}

			return entityType is IUserType
					? typeof(IUser)
					: ( entityType is IUserGroupType
						? typeof(IUserGroup)
						: ( entityType is IDiagramType
							? typeof(IDiagram)
							: ( entityType is IItemType
								? typeof(IItem)
								: ( entityType is IShapeType
									? typeof(IShape)
									: ( entityType is ILaneType
										? typeof(ILane)
										: ( entityType is IFileType
											? typeof(IFile)
											: (Type)null )))))) ;
		}

		/// <summary>
		/// Gets the type of an entity for the given object implementing <see cref="IEntity"/>.
		/// </summary>
		/// <param name="name">The name of the Type.</param>
		/// <returns>Returns the type of an entity for the given object implementing <see cref="IEntity"/>.</returns>
		public static Type GetEntityTypeFromName(string name)
		{
			switch (name)
			{
				case nameof(IDiagram):
					return typeof(IDiagram);
				case nameof(IItem):
					return typeof(IItem);
				case nameof(IShape):
					return typeof(IShape);
				case nameof(IUser):
					return typeof(IUser);
				case nameof(IUserGroup):
					return typeof(IUserGroup);
				case nameof(IFile):
					return typeof(IFile);
			}

			return null;
		}

		/// <summary>
		/// Gets the defined filters from the inheritance hierarchy of entity types for the given entity type.
		/// </summary>
		/// <param name="entityType">The entity type.</param>
		/// <returns>Returns the defined filters.</returns>
		public static IEnumerable<string> GetFilters(this IEntityType entityType)
		{
			if (entityType == null)
			{
				return null;
			}

			// The item kind is appended as a pseudo filter, for example "ItemKind.CXN", after the
			// inheritance chain; for non-item types the null placeholder is removed again.
			return
				entityType.InheritanceHierarchy.CheckNull()
						  .Append(entityType is IItemType item ? $"ItemKind.{item.DefaultKind}" : null)
						  .ExcludeNullValues();
		}

		/// <summary>
		/// Gets an item type behind the given <see cref="IShape.Item" />.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface to retrieve the meta data from.</param>
		/// <param name="shape">The shape object with <see cref="IShape.Item" /> holding the item type's name.</param>
		/// <returns>
		/// Returns an <see cref="IItemType" /> object if the <see cref="IItem.Type" /> matches the keys of all <see cref="IItemType" /> instances in the meta data structure; <see langword="null" /> otherwise.
		/// </returns>
		public static IItemType GetItemType(this IMethod method, IShape shape)
		{
			if (method == null || shape == null)
			{
				return null;
			}

			return method.GetItemType(shape.Item);
		}

		/// <summary>
		/// Gets an item type behind the given <see cref="IEntity.Type" />.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface to retrieve the meta data from.</param>
		/// <param name="item">The <see cref="IItem" /> object with <see cref="IEntity.Type" /> holding the item type's name.</param>
		/// <returns>
		/// Returns an <see cref="IItemType" /> object if the <see cref="IItem.Type" /> matches the keys of all <see cref="IItemType" /> instances in the meta data structure; <see langword="null" /> otherwise.
		/// </returns>
		public static IItemType GetItemType(this IMethod method, IItem item)
		{
			if (method == null || item == null)
			{
				return null;
			}

			// An item type unknown to the method or a null Type yields null via the string
			// overload.
			return method.GetItemType(item.Type);
		}

		/// <summary>
		/// Gets an item type behind the given itemType name.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface to retrieve the meta data from.</param>
		/// <param name="itemTypeName">The <see cref="IItem.Type"/>.</param>
		/// <returns>
		/// Returns the corresponding <see cref="IItemType" />.
		/// </returns>
		public static IItemType GetItemType(this IMethod method, string itemTypeName)
		{
			IItemType returnValue = null;
			if (string.IsNullOrEmpty(itemTypeName) is false)
				method.ItemTypes.TryGetValue(itemTypeName, out returnValue);

			return returnValue;
		}

		/// <summary>
		/// Returns the localized display name for the given <paramref name="shape"/> and the given <paramref name="culture"/>.
		/// If that is not possible, the origin key of the shape is returned.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface to retrieve the meta data from.</param>
		/// <param name="shape">The shape object to derive the display name from.</param>
		/// <param name="culture">Optional culture info object to determine the culture the method shall return the display name for.<br/>If no culture info is given the current UI culture is used.</param>
		/// <returns>Returns the name of the <paramref name="shape"/> object localized to <paramref name="culture"/>.</returns>
		public static string GetLocalizedDisplayName(this IMethod method, IShape shape, CultureInfo culture = null)
		{
			if (method == null || shape == null || shape.Item == null)
			{
				return null;
			}

			if (culture == null)
			{
				culture = CultureInfo.CurrentUICulture;
			}

			var shapeType = method.GetShapeType(shape);
			if (shapeType == null)
			{
				return null;
			}

			string attributeType = shapeType.GetDefaultAttributeType(method.GetItemType(shape.Item));

			// An attribute set on the shape takes precedence over the same attribute on its item.
			var attribute = shape.GetAttribute(attributeType, culture)
						 ?? shape.Item.GetAttribute(attributeType, culture)
						 ;

			if ((attribute?.Value as string) is null)
			{
				return shape.OriginKey;
			}

			// A null or non-string value falls back to the shape's origin key.
			return (attribute?.Value as string)
				   ?? shape.OriginKey;
		}

		/// <summary>
		/// Gets the maximum value for inbound connections shapes within a shape mapping.
		/// </summary>
		/// <param name="shapeMapping">The shape mapping.</param>
		public static int GetMaxInbound(this ShapeRef shapeMapping)
		{
			return shapeMapping.MaxInbound;
		}
		/// <summary>
		/// Gets the maximum value for outbound connections shapes within a shape mapping.
		/// </summary>
		/// <param name="shapeMapping">The shape mapping.</param>
		public static int GetMaxOutbound(this ShapeRef shapeMapping)
		{
			return shapeMapping.MaxOutbound;
		}
		/// <summary>
		/// Gets the minimum value for inbound connections shapes within a shape mapping.
		/// </summary>
		/// <param name="shapeMapping">The shape mapping.</param>
		public static int GetMinInbound(this ShapeRef shapeMapping)
		{
			return shapeMapping.MinInbound;
		}
		/// <summary>
		/// Gets the minimum value for outbound connections within a shape mapping.
		/// </summary>
		/// <param name="shapeMapping">The shape mapping.</param>
		public static int GetMinOutbound(this ShapeRef shapeMapping)
		{
			return shapeMapping.MinOutbound;
		}

		/// <summary>
		/// Gets the tuple of <see cref="AttributeTypeRef" /> and <see cref="IAttributeType" /> for the naming attribute of the given <paramref name="entityType"/> with data type <see cref="AttributeDataType.SingleLineText" />, <see cref="AttributeDataType.MultiLineText" /> or <see cref="AttributeDataType.Html" />.
		/// </summary>
		/// <typeparam name="TEntityType">The type of the <paramref name="entityType" />.</typeparam>
		/// <param name="entityType">The type of the entity to receive the naming attribute type for.</param>
		/// <returns>
		/// Returns the naming attribute of the <paramref name="entityType" />.
		/// </returns>
		public static Tuple<AttributeTypeRef, IAttributeType> GetNamingAttribute<TEntityType>(this TEntityType entityType)
			where TEntityType : IEntityType
		{
			if (entityType == null)
			{
				return null;
			}

			return
				entityType.OrderedAttributeTypes
						  .Select(a => new Tuple<AttributeTypeRef, IAttributeType>(a, entityType.AttributeTypes[a.Key]))
						  .FirstOrDefault(a => a.Item1.Kind.HasFlag(KindType.Name)
											   && (   a.Item2.DataType == AttributeDataType.SingleLineText
												   || a.Item2.DataType == AttributeDataType.MultiLineText
												   || a.Item2.DataType == AttributeDataType.Html)
										  );

		}

		/// <summary>
		/// Gets all <see cref="AttributeTypeRef"/> for the naming attributes of the given <paramref name="entityType"/> with data type <see cref="AttributeDataType.SingleLineText"/>, <see cref="AttributeDataType.MultiLineText"/> or <see cref="AttributeDataType.Html"/>.<br/>
		/// This method is typically being used to search for possible name candidates in order to set the <see cref="AttributeDisplay"/> objects' order accordingly.
		/// </summary>
		/// <typeparam name="TEntityType">The type of the <paramref name="entityType"/>.</typeparam>
		/// <param name="entityType">The type of the entity to receive the naming attribute type references for.</param>
		/// <returns>Returns an <see cref="IEnumerable{AttributeTypeRef}" /> of all attribute type references of the given <paramref name="entityType"/>, which have the '<see cref="KindType.Name"/>' flag set and match the <see cref="AttributeDataType.SingleLineText"/>, <see cref="AttributeDataType.MultiLineText"/> or <see cref="AttributeDataType.Html"/> type.</returns>
		public static IEnumerable<AttributeTypeRef> GetNamingAttributes<TEntityType>(this TEntityType entityType)
			where TEntityType : IEntityType
		{
			if (entityType == null)
			{
				return null;
			}

			return entityType.OrderedAttributeTypes
							 .Where(a =>
							 {
								 var attribute = entityType.AttributeTypes[a.Key];
								 return    a.Kind.HasFlag(KindType.Name)
										&& (   attribute.DataType == AttributeDataType.SingleLineText
											|| attribute.DataType == AttributeDataType.MultiLineText
											|| attribute.DataType == AttributeDataType.Html);
							 });
		}

		/// <summary>
		/// Gets the <see cref="IAttributeType"/> for the naming attribute of the given <paramref name="entityType"/>.
		/// </summary>
		/// <typeparam name="TEntityType">The type of the <paramref name="entityType" />.</typeparam>
		/// <param name="entityType">The type of the entity to receive the naming attribute type for.</param>
		/// <returns>
		/// Returns the <see cref="IAttributeType"/> of the <paramref name="entityType" />.
		/// </returns>
		public static IAttributeType GetNamingAttributeType<TEntityType>(this TEntityType entityType) where TEntityType : IEntityType
			=> entityType.GetNamingAttribute()?.Item2;

		/// <summary>
		/// Gets the key of the naming attribute of the given <paramref name="entityType"/>.
		/// </summary>
		/// <typeparam name="TEntityType">The type of the <paramref name="entityType" />.</typeparam>
		/// <param name="entityType">The type of the entity to receive the naming attribute type for.</param>
		/// <returns>
		/// Returns the key of the naming attribute of the <paramref name="entityType" />.
		/// </returns>
		public static string GetNamingAttributeTypeName<TEntityType>(this TEntityType entityType) where TEntityType : IEntityType
			=> entityType.GetNamingAttribute()?.Item1.Key;

		/// <summary>
		/// Gets the key of the naming attribute of the given <paramref name="entityType" />.
		/// </summary>
		/// <typeparam name="TEntityType">The type of the <paramref name="entityType" />.</typeparam>
		/// <param name="entityType">The type of the entity to receive the naming attribute type for.</param>
		/// <param name="isInvariantCulture">[Output] Returns <see langword="true" /> if the naming attribute must be provided in the invariant culture.</param>
		/// <returns>
		/// Returns the key of the naming attribute of the <paramref name="entityType" />.
		/// </returns>
		public static string GetNamingAttributeTypeName<TEntityType>(this TEntityType entityType, out bool isInvariantCulture)
			where TEntityType : IEntityType
		{
			var namingAttribute = entityType.GetNamingAttribute();

			isInvariantCulture = namingAttribute?.Item2.IsInvariantCulture ?? false;
			return namingAttribute?.Item1.Key;
		}

		/// <summary>
		/// Gets the <see cref="AttributeTypeRef"/> of the naming attribute of the given <paramref name="entityType"/>.
		/// </summary>
		/// <typeparam name="TEntityType">The type of the <paramref name="entityType" />.</typeparam>
		/// <param name="entityType">The type of the entity to receive the naming attribute type for.</param>
		/// <returns>
		/// Returns the <see cref="AttributeTypeRef"/> of the <paramref name="entityType" />.
		/// </returns>
		public static AttributeTypeRef GetNamingAttributeTypeRef<TEntityType>(this TEntityType entityType)
			where TEntityType : IEntityType
		{
			return entityType.GetNamingAttribute()?.Item1;
		}

		/// <summary>
		/// Retrieves a list of <see cref="IItemType"/>s that are allowed to be a starting point in given <paramref name="diagramType"/>.
		/// </summary>
		/// <remarks>
		/// ObjectItemTypes are not allowed to start in: CXN, CFG, DialogProxy, GFX, OLE, SVC, TXT.
		/// </remarks>
		/// <param name="method">Method configuration object to search in.</param>
		/// <param name="diagramType">The diagram type to search in.</param>
		public static IReadOnlyCollection<IItemType> GetObjectItemTypes(this IMethod method, IDiagramType diagramType)
		{
			if (method == null)
			{
				return Enumerable.Empty<IItemType>().AsReadOnly();
			}

			if (diagramType == null)
			{
				return Enumerable.Empty<IItemType>().AsReadOnly();
			}

			List<IItemType> objectItems = new List<IItemType>();

			foreach (IItemType itemType in method.ItemTypes.Values)
			{
				// These kinds are never offered as starting objects; the remaining types must also
				// have at least one structure-building shape in the diagram type.
				if (       itemType.DefaultKind.In
						 (
						    ItemKind.CXN,
						    ItemKind.CFG,
						    ItemKind.DialogProxy,
						    ItemKind.GFX,
						    ItemKind.OLE,
						    ItemKind.SVC,
						    ItemKind.TXT
						 ) is false
				   && itemType.DiagramMappings.TryGetValue(diagramType.Name, out DiagramMapping shapeRefs) )
				{
					if (shapeRefs.OrderedShapes.Any(x => x.IsStructureBuilding))
					{
						objectItems.Add(itemType);
					}
				}
			}

			return objectItems;
		}

		/// <summary>
		/// Creates a persistent <see cref="IFontStyle"/> object based on the font style-key given by <paramref name="fontStyleOriginKey"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod"/> interface to retrieve the
		/// font style definition from.</param>
		/// <param name="storage">An <see cref="IStorage"/> object to create the new font style, if there is no font style for
		/// the key given. The method checks in the first place, if there is already a persistent item with the given key
		/// attached.</param>
		/// <param name="fontStyleOriginKey">The internal origin key of the font style. The the key has to match a font style defined
		/// inside of the 'Method.xml' file.</param>
		/// <returns>Returns a persistent <see cref="IFontStyle"/> object built from the definition in the meta data; or null, if <paramref name="storage"/> is null,
		/// or a font style definition for the given origin key does not exist.
		/// <para></para>Please store the created <see cref="IFontStyle"/>.
		/// </returns>
		public static IFontStyle GetPersistentFontStyle(this IMethod method, IStorage storage, string fontStyleOriginKey)
		{
			if (method == null)
			{
				throw new ArgumentNullException(nameof(method));
			}

			IFontStyle returnValue = null;
			// Create a new transient font style and set its properties according to the font style type
			if (!string.IsNullOrWhiteSpace(fontStyleOriginKey) && method.FontTypes.ContainsKey(fontStyleOriginKey))
			{
				var metaDataFont = method.FontTypes[fontStyleOriginKey];
				// An already stored style is refreshed with the current metadata fonts before
				// being returned, so configuration changes are applied to it.
				var primaryKey = storage.GetPrimaryKeyByOriginKey(fontStyleOriginKey);
				if (primaryKey != null)
				{
					returnValue = (IFontStyle)primaryKey.Load();
					if (returnValue != null)

						foreach (var td in metaDataFont.Fonts)
						{
							returnValue.SetCultureFont(td.Culture, td.CreateFontInfo());
						}
				}
				else
				{
					var returnValueTrans =
							method.CreateTransientFontStyle(storage, fontStyleOriginKey);
					// Exactly one storable means a new transient style was created. An empty
					// result happens when the style already existed in storage but had no primary
					// key.
					if (returnValueTrans?.Count() == 1)
						returnValue = returnValueTrans.FirstOrDefault() as IFontStyle;
				}
			}

			if (returnValue != null)
			{
				// Only a newly created style is stored here; a loaded one is returned as is and
				// the caller is expected to store the font changes.
				if (returnValue.IsTransient)
				{
					storage.StoreWithDependencies(returnValue);
				}

				return returnValue;
			}

			return null;
		}

		/// <summary>
		/// Gets a list of possible connectable <see cref="IItemType.Key" /> values for the given <paramref name="entity" />.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="entity">The entity to retrieve the connectable item types from.</param>
		/// <returns>
		/// Returns an <see cref="IEnumerable{System.String}" />.
		/// </returns>
		public static IEnumerable<string> GetPossibleConnectableItemTypes(this IMethod method, IEntity entity)
		{
			var returnValue = new List<string>();

			if (entity == null)
			{
				return returnValue;
			}

			if (method == null)
			{
				return returnValue;
			}

			var item = entity as IItem;
			if (item == null)
			{
				return returnValue;
			}

			var itemType = method.GetItemType(item);
			if (itemType == null)
			{
				return returnValue;
			}

			// Iterate over all item types of type connection
			foreach (var possibleConnectableItemType in method.ItemTypes.Values.Where(i => i.DefaultKind == ItemKind.CXN))
			{
				foreach (var connection in possibleConnectableItemType.OrderedConnections)
				{
					// A connection whose source and target are both this type only adds its target
					// once, because the else-if skips the source side.
					if (itemType.Name.Equals(connection.SourceKey))
					{
						if (!returnValue.Contains(connection.TargetKey))
						{
							returnValue.Add(connection.TargetKey);
						}
					}
					else if (itemType.Name.Equals(connection.TargetKey))
					{
						if (!returnValue.Contains(connection.SourceKey))
						{
							returnValue.Add(connection.SourceKey);
						}
					}
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Gets a list of possible connectable <see cref="IItemType.Key" /> values for the given <paramref name="itemTypeName" />.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="itemTypeName">The item type name to retrieve the connectable item types from.</param>
		public static IEnumerable<string> GetPossibleConnectableItemTypes(this IMethod method, string itemTypeName)
		{
			var returnValue = new List<string>();

			if (method == null)
			{
				return returnValue;
			}

			if (string.IsNullOrWhiteSpace(itemTypeName))
			{
				return returnValue;
			}

			// Iterate over all item types of type connection
			foreach (var possibleConnectableItemType in method.ItemTypes.Values.Where(i => i.DefaultKind == ItemKind.CXN))
			{
				foreach (var connection in possibleConnectableItemType.OrderedConnections)
				{
					if (itemTypeName.Equals(connection.SourceKey))
					{
						if (!returnValue.Contains(connection.TargetKey))
						{
							returnValue.Add(connection.TargetKey);
						}
					}
					else if (itemTypeName.Equals(connection.TargetKey))
					{
						if (!returnValue.Contains(connection.SourceKey))
						{
							returnValue.Add(connection.SourceKey);
						}
					}
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Gets a possible <see cref="IItemType" /> of one of the given item types in a diagram.<br/>
		/// Optionally, a type of shape can be given which the connection item type has to be mapped to in the diagram.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="diagram">The diagram.</param>
		/// <param name="sourceShape">The source shape.</param>
		/// <param name="targetShape">The target shape.</param>
		/// <param name="cxnShapeType">Type of the connection shape.</param>
		/// <returns>Returns a possible <see cref="IItemType" /> of one of the given item types in a diagram.</returns>
		/// <example>
		/// <para>//Reverse order allowed when sourceType==ET_BOMENTITY.</para>
		/// <para>IItemType itemType = method.GetPossibleConnection(</para>
		/// <para>	currentDiagram,</para>
		/// <para>	sourceShape: targetShape,</para>
		/// <para>	targetShape: returnValue,</para>
		/// <para>	cxnShapeType: method.CxnShapeTypeKeys[diagramType.Name])</para>
		/// <para>	?? method.GetPossibleConnection(</para>
		/// <para>		currentDiagram, returnValue, targetShape, method.CxnShapeTypeKeys[diagramType.Name]);</para>
		/// <para>IShape itemShape = itemType?.Key != null ? method.CreateNewConnectionObject(storage, currentDiagram, itemType): null;</para>
		/// </example>
		public static IItemType GetPossibleConnection(this IMethod method, IDiagram diagram, IShape sourceShape, IShape targetShape, string cxnShapeType = null)
		{
			var itemTypes = method.GetPossibleConnections(diagram, sourceShape, targetShape, cxnShapeType);

			return itemTypes.FirstOrDefault();
		}

		/// <summary>
		/// Gets a possible <see cref="IItemType" /> of one of the given item types in a diagram.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="diagramType">Type of the diagram.</param>
		/// <param name="sourceItemType">Type of the item of the source shape.</param>
		/// <param name="targetItemType">Type of the item of the target shape.</param>
		/// <returns>Returns a possible <see cref="IItemType" /> of one of the given item types in a diagram.</returns>
		/// <example>
		/// <para>//Reverse order allowed when sourceType==ET_BOMENTITY.</para>
		/// <para>IItemType itemType = method.GetPossibleConnection(</para>
		/// <para>	currentDiagram.Type,</para>
		/// <para>	sourceItemType: targetShape.Item.Type,</para>
		/// <para>	targetItemType: returnValue.Item.Type)</para>
		/// <para>	?? method.GetPossibleConnection(</para>
		/// <para>		currentDiagram.Type, returnValue.Item.Type, targetShape.Item.Type);</para>
		/// </example>
		public static IItemType GetPossibleConnection(this IMethod method, string diagramType, string sourceItemType, string targetItemType)
		{
			var itemTypes = method.GetPossibleConnections(diagramType, sourceItemType, targetItemType);

			return itemTypes.FirstOrDefault();
		}

		/// <summary>
		/// Gets the possible <see cref="IItemType" /> objects of the given item types in a diagram.<br/>
		/// Optionally, a type of shape can be given which the connection item type has to be mapped to in the diagram.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="diagram">The <see cref="IDiagram" />..</param>
		/// <param name="sourceShape">The source shape.</param>
		/// <param name="targetShape">The target shape.</param>
		/// <param name="cxnShapeType">Type of the connection shape.</param>
		/// <returns>Returns the possible <see cref="IItemType" /> objects of the given item types in a diagram.</returns>
		/// <example>
		/// <para>//Reverse order allowed when sourceType==ET_BOMENTITY.</para>
		/// <para>IItemType itemType = method.GetPossibleConnection(</para>
		/// <para>	currentDiagram,</para>
		/// <para>	sourceShape: targetShape,</para>
		/// <para>	targetShape: returnValue,</para>
		/// <para>	cxnShapeType: method.CxnShapeTypeKeys[diagramType.Name])</para>
		/// <para>	?? method.GetPossibleConnection(</para>
		/// <para>		currentDiagram, returnValue, targetShape, method.CxnShapeTypeKeys[diagramType.Name]);</para>
		/// <para>IShape itemShape = itemType?.Key != null ? method.CreateNewConnectionObject(storage, currentDiagram, itemType): null;</para>
		/// </example>
		public static IEnumerable<IItemType> GetPossibleConnections(this IMethod method, IDiagram diagram, IShape sourceShape, IShape targetShape, string cxnShapeType = null)
		{
			return
				  (diagram is not null) && (sourceShape is not null) && (targetShape is not null) && (sourceShape.Item is not null) && (targetShape.Item is not null) && !string.IsNullOrWhiteSpace(sourceShape.Item.Type) && !string.IsNullOrWhiteSpace(targetShape.Item.Type)
				? method.GetPossibleConnections(diagram.Type, sourceShape.Item.Type, targetShape.Item.Type, cxnShapeType)
				: Enumerable.Empty<IItemType>()
				;
		}

		/// <summary>
		/// Gets the possible <see cref="IItemType" /> objects of the given item types in a diagram.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="diagramType">Type of the diagram.</param>
		/// <param name="sourceItemType">Type of the item of the source shape.</param>
		/// <param name="targetItemType">Type of the item of the target shape.</param>
		/// <param name="cxnShapeType">Optional type of the connection shape.</param>
		/// <returns>Returns the possible <see cref="IItemType" /> objects of the given item types in a diagram.</returns>
		/// <example>
		/// <para>//Reverse order allowed when sourceType==ET_BOMENTITY.</para>
		/// <para>IItemType itemType = method.GetPossibleConnection(</para>
		/// <para>	currentDiagram.Type,</para>
		/// <para>	sourceItemType: targetShape.Item.Type,</para>
		/// <para>	targetItemType: returnValue.Item.Type)</para>
		/// <para>	?? method.GetPossibleConnection(</para>
		/// <para>		currentDiagram.Type, returnValue.Item.Type, targetShape.Item.Type);</para>
		/// <para>IShape itemShape = itemType?.Key != null ? method.CreateNewConnectionObject(storage, currentDiagram, itemType): null;</para>
		/// </example>
		public static IEnumerable<IItemType> GetPossibleConnections(this IMethod method, string diagramType, string sourceItemType, string targetItemType, string cxnShapeType = null)
		{
			if (!string.IsNullOrWhiteSpace(diagramType) && !string.IsNullOrWhiteSpace(sourceItemType) && !string.IsNullOrWhiteSpace(targetItemType))
			{
				// A null cxnShapeType accepts any item type mapped to the diagram type. Note this
				// does not restrict to CXN kind; any item type with a matching connection rule
				// qualifies.
				foreach (var itemType in method.ItemTypes.Values.Where(
						i => i.DiagramMappings.TryGetValue(diagramType, out var mappings) && (cxnShapeType is null || mappings.Shapes.ContainsKey(cxnShapeType))
					))
					foreach (var connection in itemType.OrderedConnections)
					{
						// The method's entry comparer is used so case sensitivity follows the
						// configuration, unlike the == comparison in GetPossibleConnectionTypes.
						if (method.MethodEntryComparer.Equals(sourceItemType, connection.SourceKey)
								&& method.MethodEntryComparer.Equals(targetItemType, connection.TargetKey)
							)
						{
							yield return itemType;
							// break yields each item type at most once even if several of its
							// connection rules match.
							break;
						}
					}
			}
		}

		/// <summary>
		/// Gets the possible <see cref="IItemType" /> objects of the given item types in a diagram.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="diagram">The diagram to search a connection in.</param>
		/// <param name="sourceItemType">Type of the item of the source shape.</param>
		/// <param name="targetItemType">Type of the item of the target shape.</param>
		/// <returns>Returns the possible <see cref="IItemType" /> objects of the given item types in a diagram.</returns>
		/// <example>
		/// <para>//Reverse order allowed when sourceType==ET_BOMENTITY.</para>
		/// <para>IItemType itemType = method.GetPossibleConnection(</para>
		/// <para>	currentDiagram,</para>
		/// <para>	sourceItemType: targetShape.Item.Type,</para>
		/// <para>	targetItemType: returnValue.Item.Type)</para>
		/// <para>	?? method.GetPossibleConnection(</para>
		/// <para>		currentDiagram.Type, returnValue.Item.Type, targetShape.Item.Type);</para>
		/// <para>IShape itemShape = itemType?.Key != null ? method.CreateNewConnectionObject(storage, currentDiagram, itemType): null;</para>
		/// </example>
		public static IEnumerable<IItemType> GetPossibleConnections(this IMethod method, IDiagram diagram, IItemType sourceItemType, IItemType targetItemType)
		{
			if ((diagram is not null) && (sourceItemType is not null) && (targetItemType is not null))
			{
				// Only item types with exactly one shape mapping in the diagram type are
				// considered here, unlike the string overload.
				foreach (var itemType in method.ItemTypes.Values.Where(
						i => i.DiagramMappings.TryGetValue(diagram.Type, out var mappings) && mappings.Shapes.One()
					))
					foreach (var connection in itemType.OrderedConnections)
					{
						if (   sourceItemType.Name.Equals(connection.SourceKey, method.IsCaseInsensitive ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture)
								&& targetItemType.Name.Equals(connection.TargetKey, method.IsCaseInsensitive ? StringComparison.InvariantCultureIgnoreCase : StringComparison.InvariantCulture)
							)
						{
							yield return itemType;
							break;
						}
					}
			}
		}

		/// <summary>
		/// Retrieves all connection types between the given type strings of two item types.
		/// </summary>
		/// <param name="method">The <see cref="IMethod"/> object to work on.</param>
		/// <param name="sourceItemType">The type string of the source item of a connection.</param>
		/// <param name="targetItemType">The target string of the target item of a connection.</param>
		/// <param name="diagramType">The optional type string of a diagram, which helps to filter all possible connections by <see cref="IDiagramType"/>.</param>
		public static IEnumerable<string> GetPossibleConnectionTypes(this IMethod method, string sourceItemType,
			string targetItemType, string diagramType = null)
		{
			if (method == null)
			{
				throw new ParameterException(nameof(method), nameof(GetPossibleConnectionTypes));
			}

			if (sourceItemType == null)
			{
				throw new ParameterException(nameof(sourceItemType), nameof(GetPossibleConnectionTypes));
			}

			if (targetItemType == null)
			{
				throw new ParameterException(nameof(targetItemType), nameof(GetPossibleConnectionTypes));
			}

			// Check for search in all diagrams
			var result = method.ItemTypes.Values
							   .Where(it => it.DefaultKind.Equals(ItemKind.CXN)
											 && it.OrderedConnections.Any(c => c.SourceKey == sourceItemType && c.TargetKey == targetItemType))
							   .Distinct(new MethodEntryComparer<IItemType>());

			if (string.IsNullOrWhiteSpace(diagramType))
			{
				return result.Select(it => it.Key);
			}

			// Take into account the diagram type
			var shapeRefs = result
							 .Where(i => i.DiagramMappings.ContainsKey(diagramType))
							 .SelectMany(it => it.DiagramMappings[diagramType].OrderedShapes);

			return shapeRefs.Select(sr => sr.Key)
							.Distinct();
		}

		/// <summary>
		/// Gets all possible shape types for the given <paramref name="diagramTypeString" />.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="diagramTypeString">The diagram type to retrieve the shape types for.</param>
		/// <returns>
		/// Returns an <see cref="IEnumerable{ShapeRef}" />.
		/// </returns>
		public static IEnumerable<ShapeRef> GetPossibleShapeTypes(this IMethod method, string diagramTypeString)
			=> method.GetPossibleShapeTypes(diagramTypeString, null);

		/// <summary>
		/// Gets all possible shape types or a certain one for the given <paramref name="diagramTypeString" />.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="diagramTypeString">The diagram type to retrieve the shape types for.</param>
		/// <param name="itemTypeString">The item type to retrieve the shape type for,<br/> or <see langword="null"/> to receive all possible shape types.</param>
		/// <returns>
		/// Returns an <see cref="IEnumerable{ShapeRef}" />.
		/// </returns>
		public static IEnumerable<ShapeRef> GetPossibleShapeTypes(this IMethod method, string diagramTypeString, string itemTypeString)
		{
			if (method == null)
			{
				return Enumerable.Empty<ShapeRef>();
			}

			if (string.IsNullOrWhiteSpace(diagramTypeString))
			{
				// A blank diagram type throws, while a null method returns an empty result.
				throw new ParameterException(nameof(diagramTypeString), nameof(GetPossibleShapeTypes));
			}

			if (string.IsNullOrWhiteSpace(itemTypeString))
			{
				return
					method.ItemTypes.Values.Where(i => i.DiagramMappings.ContainsKey(diagramTypeString))
						  .SelectMany(i => i.DiagramMappings[diagramTypeString].OrderedShapes);
			}

			if ( method.ItemTypes.TryGetValue(itemTypeString, out IItemType itemType)
				  && itemType.DiagramMappings.TryGetValue(diagramTypeString, out DiagramMapping shapeRefs) )
				return shapeRefs.OrderedShapes;

			return Enumerable.Empty<ShapeRef>();
		}

		/// <summary>
		/// Returns a dictionary, containing all selectable value objects for the given <paramref name="attributeType"/>, defined at <see cref="IMethod"/> configuration.
		/// </summary>
		/// <param name="method">The <see cref="IMethod"/> configuration object.</param>
		/// <param name="attributeType">The <see cref="IAttributeType"/> to receive the possible values for.</param>
		/// <param name="entityTypes">A collection of entity types the caption is opened for.</param>
		/// <returns>Returns an <see cref="ReadOnlyDictionary{String, ISelectableValue}"/> containing all selectable value objects for the given <paramref name="attributeType"/>, defined at <see cref="IMethod"/> configuration.</returns>
		public static ReadOnlyDictionary<string, ISelectableValue> GetSelectableValues(this IMethod method,
			IAttributeType attributeType, params string[] entityTypes)
			=> method.GetSelectableValues(attributeType, entityTypes.AsEnumerable() );

		/// <summary>
		/// Returns a dictionary, containing all selectable value objects for the given <paramref name="attributeType"/>, defined at <see cref="IMethod"/> configuration.
		/// </summary>
		/// <param name="method">The <see cref="IMethod"/> configuration object.</param>
		/// <param name="attributeType">The <see cref="IAttributeType"/> to receive the possible values for.</param>
		/// <param name="entityTypes">A collection of entity types the caption is opened for.</param>
		/// <returns>Returns an <see cref="ReadOnlyDictionary{String, ISelectableValue}"/> containing all selectable value objects for the given <paramref name="attributeType"/>, defined at <see cref="IMethod"/> configuration.</returns>
		public static ReadOnlyDictionary<string, ISelectableValue> GetSelectableValues(this IMethod method, IAttributeType attributeType, IEnumerable<string> entityTypes)
		{
			// Selectable values defined on the attribute type win outright; the per-entity-type
			// values are merged only when it has none.
			var returnValue = attributeType.AllSelectableValues;

			if (returnValue.IsEmpty())
				returnValue = entityTypes.Select(method.FindEntityType)
										 .Select(t => new { EntityType = t, AttributeType = t != null && t.AttributeTypes.TryGetValue(attributeType.Name, out var t1) ? t1 : null })
										 .Where(t => t.EntityType != null && t.AttributeType != null)
										 .SelectMany(t => t.AttributeType.CompleteSelectableValues(t.EntityType))
										 .DistinctBy(x => x.Key)
										 .ToDictionary(x => x.Key, x => x.Value)
										 .AsReadOnly();

			return returnValue;
		}

		/// <summary>
		/// Retrieves the <see cref="IAttributeSelectionFilter" /> behind the given <paramref name="entity"/>
		/// and the given <paramref name="attributeType"/>.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="entity">The entity to retrieve the selection filter from.</param>
		/// <param name="attributeType">The <see cref="IAttributeType"/> to be queried against when an auto-complete text is entered at UI.</param>
		/// <returns>Returns an instance of type <see cref="IAttributeSelectionFilter" /> if a configuration for <paramref name="attributeType" />
		/// has been made for the entity type of <paramref name="entity"/>; otherwise null.</returns>
		public static IAttributeSelectionFilter GetSelectionFilter(this IMethod method, IEntity entity, IAttributeType attributeType)
		{
			var entityType = method.FindEntityType(entity);
			return method.GetSelectionFilter(entityType, attributeType);
		}

		/// <summary>
		/// Retrieves the <see cref="IAttributeSelectionFilter" /> behind the given <paramref name="entityType"/>
		/// and the given <paramref name="attributeType"/>.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="entityType">The entity type to retrieve the selection filter from.</param>
		/// <param name="attributeType">The <see cref="IAttributeType"/> to be queried against when an auto-complete text is entered at UI.</param>
		/// <returns>Returns an instance of type <see cref="IAttributeSelectionFilter" /> if a configuration for <paramref name="attributeType" />
		/// has been made for the entity type of <paramref name="entityType"/>; otherwise null.</returns>
		public static IAttributeSelectionFilter GetSelectionFilter(this IMethod method, IEntityType entityType, IAttributeType attributeType)
		{
			var attributeTypeRef = entityType?.OrderedAttributeTypes.FirstOrDefault(a =>
																method.MethodEntryComparer.Equals(a.Key, attributeType.Name));

			return attributeTypeRef?.SelectionFilterDefinition?.GetInstance();
		}

		/// <inheritdoc cref="IDiagram.GetShapes()"/>
		/// <param name="diagram">Provides data on base level of all instances implementing <see cref="IDiagram"/>.</param>
		/// <param name="item">Provide a valid <see cref="IItem"/> whose <see cref="IShape"/> objects are returned.</param>
		/// <returns>Returns all the <see cref="IShape"/> objects on this <see cref="IDiagram"/> whose <see cref="IShape.Item"/> matches the <paramref name="item"/>; nothing if <paramref name="diagram"/> or <paramref name="item"/> is <see langword="null"/>.</returns>
		public static IEnumerable<IShape> GetShapesOf(this IDiagram diagram, IItem item)
		{
			if (diagram != null)
			{
				if (item == null)
				{
					yield break;
				}

				foreach (var s in diagram.GetShapes())
				{
					// Shapes are matched to the item by origin key; a shape without an item throws
					// here.
					if (s.Item.OriginKey == item.OriginKey)
					{
						yield return s;
					}
				}
			}
		}

		/// <summary>
		/// Gets a shape type behind the given <paramref name="shape"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface to retrieve the meta data from.</param>
		/// <param name="shape">The <see cref="IShape"/> object to derive its type from.</param>
		/// <returns>Returns an <see cref="IShapeType" /> object if <see cref="IShape.Type" /> matches the keys in the <see cref="IMethod" /> meta data structure; <see langword="null" /> otherwise.</returns>
		public static IShapeType GetShapeType(this IMethod method, IShape shape)
		{
			if (method == null || shape == null)
			{
				return null;
			}

			// get the shape type directly if possible
			if (!string.IsNullOrWhiteSpace(shape.Type) && method.ShapeTypes.ContainsKey(shape.Type))
			{
				return method.ShapeTypes[shape.Type];
			}

			if (shape.Diagram == null)
			{
				return null;
			}

			if (shape.Item == null)
			{
				return null;
			}

			if (string.IsNullOrEmpty(shape.Diagram.Type))
			{
				return null;
			}

			if (!method.DiagramTypes.ContainsKey(shape.Diagram.Type))
			{
				return null;
			}

			if (string.IsNullOrEmpty(shape.Item.Type))
			{
				return null;
			}

			if (!method.ItemTypes.ContainsKey(shape.Item.Type))
			{
				return null;
			}

			return method.DiagramTypes[shape.Diagram.Type].GetShapeType(
				method.ItemTypes[shape.Item.Type]);
		}

		/// <summary>
		/// Gets a shape type behind the given<paramref name="shapeType"/>.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface to retrieve the meta data from.</param>
		/// <param name="shapeType">The different shapeType identifiers.</param>
		/// <returns>Returns an <see cref="IShapeType" /> object if the <paramref name="shapeType"/> matches the keys in the <see cref="IMethod" /> meta data structure; <see langword="null" /> otherwise.</returns>
		public static IShapeType GetShapeType(this IMethod method, string shapeType)
		{
			if (method == null || string.IsNullOrWhiteSpace(shapeType))
			{
				return null;
			}

			// get the shape type directly if possible
			if (!method.ShapeTypes.ContainsKey(shapeType))
			{
				return null;
			}

			return method.ShapeTypes[shapeType];
		}

		/// <summary>
		/// Gets a shape type behind the given <paramref name="type" />.
		/// </summary>
		/// <param name="type">A <see cref="IDiagramType" /> object describing the diagram type of the shape object.</param>
		/// <param name="itemType">The <see cref="IItem" /> object holding the item type's name.</param>
		/// <returns>
		/// Returns an <see cref="IShapeType" /> object if <see cref="IShape.Type" /> matches the keys in the <see cref="IMethod" /> meta data structure; <see langword="null" /> otherwise.
		/// </returns>
		public static IShapeType GetShapeType(this IDiagramType type, IItemType itemType)
		{
			if (type == null || itemType == null || !itemType.DiagramMappings.TryGetValue(type.Name, out var mapping))
			{
				return null;
			}

			return mapping.OrderedShapes.Where(s => itemType.ShapeTypes.ContainsKey(s.Key)).Select(s => itemType.ShapeTypes[s.Key])
						  .FirstOrDefault();
		}

		/// <summary>
		/// Gets a shape type behind the given diagramTypeName and itemTypeName.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface to retrieve the meta data from.</param>
		/// <param name="diagramTypeName">The <see cref="IDiagram.Type" />.</param>
		/// <param name="itemTypeName">The <see cref="IItem.Type" />.</param>
		/// <returns>Returns an <see cref="IShapeType" /> object if <paramref name="itemTypeName" />/<paramref name="diagramTypeName" />
		/// match the keys in the <see cref="IMethod" /> meta data structure; <see langword="null" /> otherwise.</returns>
		public static IShapeType GetShapeType(this IMethod method, string diagramTypeName, string itemTypeName)
		{
			if (method == null)
			{
				throw new ArgumentNullException(nameof(method));
			}

			if (string.IsNullOrEmpty(diagramTypeName))
			{
				throw new ArgumentException(nameof(diagramTypeName));
			}

			if (string.IsNullOrEmpty(itemTypeName))
			{
				throw new ArgumentException(nameof(itemTypeName));
			}

			var diagramType = method.GetDiagramType(diagramTypeName);
			var itemType = method.GetItemType(itemTypeName);

			var shapeTypeName = GetShapeTypeName(diagramType, itemType);

			IShapeType result = null;
			if (!string.IsNullOrEmpty(shapeTypeName))
			{
				method.ShapeTypes.TryGetValue(shapeTypeName, out result);
			}

			return result;
		}

		/// <summary>
		/// Gets the shape type name of the given parameters in the current method.
		/// </summary>
		/// <param name="itemType">The item type, has to have the same <see cref="IItemType.Key"/> value as the shape type in the current method.</param>
		/// <param name="diagramType">The diagram type to retrieve the shape type name from.</param>
		/// <returns>Returns the corresponding shape type name.</returns>
		public static string GetShapeTypeName(IDiagramType diagramType, IItemType itemType)
		{
			string returnValue = null;

			if (diagramType != null && itemType != null)
			{
				// The first key in item-type dictionary order that the diagram type also lists
				// wins.
				foreach (var shapeKey in itemType.ShapeTypes.Keys)
				{
					if (diagramType.ShapeTypes.ContainsKey(shapeKey))
					{
						returnValue = shapeKey;
						break;
					}
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Decode a base64 thumbnail descriptor to a byte array
		/// </summary>
		/// <param name="obj">Object providing a thumbnail descriptor</param>
		/// <returns>Decoded thumbnail byte array</returns>
		public static byte[] GetThumbnail(this IThumbnail obj)
		{
			// When the object has no thumbnail, this built-in base64 image is returned instead of
			// null.
			return GetThumbnail(obj, "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAFzSURBVEhL3ZWhTsRAFEWnzQoEArlyJQ5DgkWsw6xAIvgBEgTrEHh+AEuyErkCgSGIDQliBYIEAwkJAgEeUjh3+joppds2tAZO8nKnbzrvdjrTqfvzRKaBT7BmgNQbohDzKIquyU3jOL61XHNk0JQkSWbEug0tZeEMkDFPeuaTzq0oyPXRDWJE30Ad5D6QPWZzoutaZGDsWqoUnnybeNGN6Dsysq5qNMCoNBDcs5ozeUaWrCsQm/4KXtMdMbZ2H4Md35GjlYExofCTtbdMA60NeHIt8kV65TZNA13MQCaPptpt3+jEAB5MtfB++2Z0YlDYPdkX7+nqFekD9NDu3oAZrJne+ESO1gYU1cIO0yt3bhroYgb7vJZljLRdT9NUBdyYUXtU2Hmkc0hHxbGlq/GlUxYa0Nej4EGu+Az5cQ6VogFCBZBBIYbEEX33qIf2FRJ2US3psHoo/Eoc0uzZ0FIa/TIFaS2ivtg5ccnCTop7/j/i3BeWzl2UXQeinwAAAABJRU5ErkJggg==");
		}

		/// <summary>
		/// Decode a base64 thumbnail descriptor to a byte array
		/// </summary>
		/// <param name="obj">Object providing a thumbnail descriptor</param>
		/// <param name="defaultThumbnail">value provided when thumbnail property of <paramref name="obj"/> is empty or <paramref name="obj"/> is null</param>
		/// <returns>Decoded thumbnail byte array</returns>
		public static byte[] GetThumbnail(this IThumbnail obj, string defaultThumbnail)
		{
			// An empty thumbnail falls back to the default, but a whitespace-only one does not and
			// then returns null below. Invalid base64 throws FormatException.
			var thumbnail = obj == null || string.IsNullOrEmpty(obj.Thumbnail) ? defaultThumbnail : obj.Thumbnail;

			if (string.IsNullOrWhiteSpace(thumbnail))
			{
				return null;
			}

			return Convert.FromBase64String(thumbnail);
		}

		/// <summary>
		/// Retrieves the <see cref="IUserType"/> behind the given <paramref name="user"/> reference according to the given implementation of the <see cref="IMethod"/> meta data structure.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface.</param>
		/// <param name="user">The user for which the type is to be gotten.</param>
		/// <returns>Returns an <see cref="IUserType"/> object if the user's type exists within the given implementation of the <see cref="IMethod"/> meta data structure; <see langword="null"/> otherwise.</returns>
		public static IUserType GetUserType(this IMethod method, IUser user)
			=> method.GetUserType(user != null ? user.Type : null);

		/// <summary>
		/// Retrieves the <see cref="IUserType"/> behind the given <paramref name="userTypeName"/> according to the given implementation of the <see cref="IMethod"/> meta data structure.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface.</param>
		/// <param name="userTypeName">Name of the type of the user for which the type is to be gotten.</param>
		/// <returns>Returns an <see cref="IUserType"/> object if <paramref name="userTypeName"/> exists within the given implementation of the <see cref="IMethod"/> meta data structure; <see langword="null"/> otherwise.</returns>
		public static IUserType GetUserType(this IMethod method, string userTypeName)
		{
			if (method == null || string.IsNullOrWhiteSpace(userTypeName))
			{
				return null;
			}

			if ( method.UserTypes.TryGetValue(userTypeName, out IUserType returnValue) is false )
				return null;

			return returnValue;
		}

		/// <summary>
		/// Determines whether the diagram type of the given diagram has a persistent layout.
		/// </summary>
		/// <param name="method">A method object implementing the <see cref="IMethod" /> interface.</param>
		/// <param name="diagram">The diagram.</param>
		/// <returns>Returns <see langword="true" /> if the diagram type of the given diagram has a persistent layout; <see langword="false" /> otherwise.</returns>
		public static bool HasPersistentLayout(this IMethod method, IDiagram diagram)
			=> (method.FindEntityType(diagram) as IDiagramType)?.HasPersistentLayout ?? false;

		/// <summary>
		/// Determines whether a given item is a dynamic attribute item or not.
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>
		/// Returns <see langword="true" /> if the specified item is dynamic attribute item; otherwise,
		/// <see langword="false" />.
		/// </returns>
		public static bool IsDynamicAttributeItem(this IItem item)
		{
			// The method is taken from the application-layer storage owning the item, so items in
			// other storages are never dynamic.
			var method = StorageUtility.GetFromApplicationLayerStorage(item.Storage, als => als.Context.Method);
			if (method == null)
				return false;

			if (item.Type == null)
				return false;

			return method.DynamicAttributeItemTypes.ContainsKey(item.Type);
		}

		/// <summary>
		/// Determines whether the <see cref="IAttributeType"/> with the given <paramref name="key"/> is marked as potentially calculated.
		/// </summary>
		/// <param name="method">The <see cref="IMethod"/>.</param>
		/// <param name="key">The key of the attribute type to search for.</param>
		/// <returns>
		/// Returns <see langword="true" /> if the <see cref="IAttributeType"/> with the given <paramref name="key"/> is marked as potentially calculated; otherwise, <see langword="false" />.
		/// </returns>
		public static bool IsPotentiallyCalculatedAttributeType(this IMethod method, string key)
		{
			if(method == null || key == null)
			{
				return false;
			}

			return method.AttributeTypes.TryGetValue(key, out var attributeType)
					&& attributeType != null
					&& attributeType.IsPotentiallyCalculated;
		}

		/// <summary>
		/// Determines whether the given <paramref name="shape" /> is a structure building shape inside of a given diagram.
		/// </summary>
		/// <param name="method">Method object to retrieve the data to be relevant for the given shape.</param>
		/// <param name="shape">The shape to test.</param>
		/// <returns>Returns <see langword="true" /> if the <paramref name="shape" /> is a structure building shape; otherwise, <see langword="false" />.</returns>
		/// <exception cref="ParameterException">method</exception>
		/// <exception cref="ParameterException">shape</exception>
		public static bool IsStructureBuildingShape(this IMethod method, IShape shape)
		{
			if (method == null)
			{
				throw new ParameterException(nameof(method), nameof(IsStructureBuildingShape));
			}

			if (shape == null)
			{
				throw new ParameterException(nameof(shape), nameof(IsStructureBuildingShape));
			}

			var itemType = method.GetItemType(shape);
			var shapeType = method.GetShapeType(shape);

			if (itemType == null || shapeType == null)
			{
				return false;
			}

			// shape.Diagram is dereferenced here; GetShapeType above can succeed for a
			// diagram-less shape via its Type, so such a shape throws at this point.
			return    itemType.DiagramMappings.TryGetValue(shape.Diagram.Type, out var mappings)
			       && mappings.Shapes.TryGetValue(shapeType.Name, out var shapeRef)
			       && shapeRef.IsStructureBuilding;
		}

		/// <summary>
		/// Applies all transient values from <see cref="IShapeType" /> object to an <see cref="IShape"/>.
		/// </summary>
		/// <param name="method">Method object to retrieve the <see cref="IShapeType" />.</param>
		/// <param name="shape">The shape to apply the transient values on.</param>
		/// <param name="shapeType">Optional shape type object to retrieve the transient values from.</param>
		/// <example>
		/// <para>if (item == null)</para>
		/// <para>{</para>
		/// <para>	var itemType = method.FindItemType(shapeType);</para>
		/// <para>	item = storage.CreateTransientItem(itemType?.DefaultKind)</para>
		/// <para>					.Set(i => i.Type = itemType?.Key);</para>
		/// <para>}</para>
		/// <para>shape = storage.CreateTransientShape()</para>
		/// <para>							.EnsureOriginKey()</para>
		/// <para>							.Set(nv => method.SetShapeFromShapeType(nv, shapeType))</para>
		/// <para>							.Set(i => i.Item = item.EnsureOriginKey())</para>
		/// <para>							.Set(s => s.Diagram = diagram)</para>
		/// <para>							.Set(s => s.ZIndex = zIndex);</para>
		/// </example>
		public static void SetShapeFromShapeType(this IMethod method, IShape shape, IShapeType shapeType = null)
		{
			// A missing shape type throws instead of leaving the shape half-initialised.
			if (shape == null)
			{
				throw new ParameterException(nameof(shape), nameof(SetShapeFromShapeType));
			}

			if (shapeType == null)
			{
				method.ShapeTypes.TryGetValue(shape.Type, out shapeType);
			}

			if (shapeType == null)
			{
				throw new ParameterException(nameof(shapeType), nameof(SetShapeFromShapeType));
			}

			var storage = shape.Storage;

			shape.Type = shapeType.Name;
			shape.Size = shapeType.DefaultSize;
			shape.Pen = shapeType.DefaultPens.FirstOrDefault();
			shape.Brush = shapeType.DefaultBrushes.FirstOrDefault();

			shape.SourceArrow = shapeType.DefaultSourceArrow;
			shape.TargetArrow = shapeType.DefaultTargetArrow;

			// Delete all attribute displays of the shape.
			foreach (var attributeDisplay in shape.GetAttributeDisplays())
			{
				storage.Delete(attributeDisplay.PrimaryKey);
			}
		}

		/// <summary>
		/// Converts the entry's name into a camelCase identifier using the shared name pattern.
		/// </summary>
		public static string ToCamelCase(this IMethodEntry entry)
			=> ExtractName(entry, capitalizeFirstCharacter: false);

		/// <summary>
		/// Converts the entry's name into a PascalCase identifier using the shared name pattern.
		/// </summary>
		public static string ToPascalCase(this IMethodEntry entry)
			=> ExtractName(entry, capitalizeFirstCharacter: true);

		/// <summary>
		/// Tries to find the <see cref="IDiagramType" /> behind the given <paramref name="typeString" />.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="typeString">The type string.</param>
		/// <param name="diagramType">The resulting <see cref="IDiagramType" /> or <see langword="null" />.</param>
		/// <returns>
		///   <c>
		///     <see langword="true" />
		///   </c>
		/// if the type behind <paramref name="typeString" /> was found; otherwise,
		/// <c>
		///   <see langword="false" />
		/// </c>
		/// .
		/// </returns>
		public static bool TryFindDiagramType(this IMethod method, string typeString, out IDiagramType diagramType)
		{
			// A null typeString throws from the dictionary lookup instead of returning false.
			return method.DiagramTypes.TryGetValue(typeString, out diagramType);
		}

		/// <summary>
		/// Tries to find the <see cref="IEntityType" /> behind the given <paramref name="typeString" />.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="typeString">The type string.</param>
		/// <param name="entityType">The resulting <see cref="IEntityType" /> or <see langword="null" />.</param>
		/// <returns>
		///   <c>
		///     <see langword="true" />
		///   </c>
		/// if the type behind <paramref name="typeString" /> was found; otherwise,
		/// <c>
		///   <see langword="false" />
		/// </c>
		/// .
		/// </returns>
		public static bool TryFindEntityType(this IMethod method, string typeString, out IEntityType entityType)
		{
			entityType = method.FindEntityType(typeString);
			return entityType != null;
		}

		/// <summary>
		/// Tries to find the <see cref="IItemType" /> behind the given <paramref name="typeString" />.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="typeString">The type string.</param>
		/// <param name="itemType">The resulting <see cref="IItemType" /> or <see langword="null" />.</param>
		/// <returns>
		///   <c>
		///     <see langword="true" />
		///   </c>
		/// if the type behind <paramref name="typeString" /> was found; otherwise,
		/// <c>
		///   <see langword="false" />
		/// </c>
		/// .
		/// </returns>
		public static bool TryFindItemType(this IMethod method, string typeString, out IItemType itemType)
		{
			return method.ItemTypes.TryGetValue(typeString, out itemType);
		}

		/// <summary>
		/// Gets the <see cref="IAttributeType" /> behind the given <paramref name="key" />.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="key">The attribute type key.</param>
		/// <param name="attributeType">The configuration.</param>
		/// <returns>
		///   <c>
		///     <see langword="true" />
		///   </c>
		///   if the requested <see cref="IAttributeType"/> could be resolved; otherwise,
		/// <c>
		///   <see langword="false" />
		/// </c>
		/// .
		/// </returns>
		public static bool TryGetAttributeType(this IMethod method, string key, out IAttributeType attributeType)
		{
			return method.AttributeTypes.TryGetValue(key, out attributeType);
		}

		/// <summary>
		/// Searches in method.xml for the <see cref="ShapeRef" /> which defines the interface shape type belonging to the item type of the given <paramref name="item"/>.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="item">The item.</param>
		/// <param name="diagramType">The diagram type to search in.</param>
		/// <param name="shapeRef">The shape reference of the interface object.</param>
		/// <returns>
		///   <c>
		///     <see langword="true" />
		///   </c>
		/// if an interface object could be found; otherwise,
		/// <c>
		///   <see langword="false" />
		/// </c>
		/// .
		/// </returns>
		public static bool TryGetInterfaceShapeReference(this IMethod method, IItem item, string diagramType, out ShapeRef shapeRef)
		{
			var itemType = method.GetItemType(item);
			return method.TryGetInterfaceShapeReference(itemType, diagramType, out shapeRef);
		}

		/// <summary>
		/// Searches in method.xml for the <see cref="ShapeRef" /> which defines the interface shape type belonging to the current <paramref name="itemType"/>.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="itemType">The item type.</param>
		/// <param name="diagramType">The diagram type to search in.</param>
		/// <param name="shapeRef">The shape reference of the interface object.</param>
		/// <returns>
		///   <c>
		///     <see langword="true" />
		///   </c>
		/// if an interface object could be found; otherwise,
		/// <c>
		///   <see langword="false" />
		/// </c>
		/// .
		/// </returns>
		public static bool TryGetInterfaceShapeReference(this IMethod method, IItemType itemType, string diagramType, out ShapeRef shapeRef)
		{
			shapeRef = null;

			if (itemType != null && itemType.DiagramMappings.TryGetValue(diagramType, out var mappings))
			{
				// Only the first interface-flagged reference in configured order is returned.
				return mappings.OrderedShapes.Where(
								   s => s.Type.HasFlag(ShapeRefType.Interface)
							   ).TryGetFirst(out shapeRef);
			}

			return false;
		}

		/// <summary>
		/// Gets the <see cref="ShapeRef" /> of a given <paramref name="item"/> inside of a <paramref name="diagramType" />.
		/// </summary>
		/// <param name="method">The <see cref="IMethod" /> configuration.</param>
		/// <param name="item">The item.</param>
		/// <param name="diagramType">The diagram type.</param>
		/// <param name="shapeRef">Returns the resulting <see cref="ShapeRef" />.</param>
		/// <param name="types">The types of the object.</param>
		/// <returns>
		/// Returns <see langword="true" /> if the shape reference could be found; otherwise, <see langword="false" />.
		/// </returns>
		/// <example>
		/// <para>//The property "method" retrieves the current IMethod object.</para>
		/// <para>if(method.TryGetShapeReference(item, diagramTypeString, out ShapeRef shapeRef, ShapeRefType.Interface))</para>
		/// <para>{</para>
		/// <para>	//The shapeRef variable references the ShapeRef.</para>
		/// <para>}</para>
		/// </example>
		public static bool TryGetShapeReference(this IMethod method, IItem item, string diagramType, out ShapeRef shapeRef, params ShapeRefType[] types)
		{
			var itemType = method.GetItemType(item);

			return method.TryGetShapeReference(itemType, diagramType, out shapeRef, types);
		}

		/// <summary>
		/// Gets the <see cref="ShapeRef" /> of a given <paramref name="itemType"/> inside of a <paramref name="diagramType" />.
		/// </summary>
		/// <param name="method">The method.</param>
		/// <param name="itemType">The item.</param>
		/// <param name="diagramType">The diagram type.</param>
		/// <param name="shapeRef">Returns the resulting <see cref="ShapeRef" />.</param>
		/// <param name="types">The types of the object.</param>
		/// <returns>Returns <see langword="true" /> if the shape reference could be found; otherwise, <see langword="false" />.</returns>
		/// <example>
		/// <para>//The property "method" retrieves the current IMethod object.</para>
		/// <para>IItemType itemType = ...;</para>
		/// <para>if(method.TryGetShapeReference(itemType, diagramTypeString, out ShapeRef shapeRef, ShapeRefType.Interface))</para>
		/// <para>{</para>
		/// <para>	//The shapeRef variable references the ShapeRef.</para>
		/// <para>}</para>
		/// </example>
		public static bool TryGetShapeReference(this IMethod method, IItemType itemType, string diagramType, out ShapeRef shapeRef, params ShapeRefType[] types)
		{
			shapeRef = null;

			// types is matched against the reference type exactly via In, not by flag, unlike the
			// interface lookup above.
			return itemType != null
					&& itemType.DiagramMappings.TryGetValue(diagramType, out var mappings)
					&& mappings.OrderedShapes.Where(
									   s => CommonUtility.In(s.Type, types)
								   )
							   .TryGetFirst(out shapeRef);
		}

		/// <summary>
		/// Gets the <see cref="ShapeRef" /> for the provided <paramref name="itemTypeString" /> and <paramref name="diagramTypeString" />.
		/// </summary>
		/// <param name="method">The method.</param>
		/// <param name="itemTypeString">The item type.</param>
		/// <param name="diagramTypeString">The diagram type.</param>
		/// <param name="shapeRefs">Returns the resulting <see cref="IEnumerable{ShapeRef}" />.</param>
		/// <returns>
		/// Returns <see langword="true" /> if the shape reference could be found; otherwise, <see langword="false" />.
		/// </returns>
		public static bool TryGetShapeReferences(this IMethod method, string itemTypeString, string diagramTypeString,
			out IEnumerable<ShapeRef> shapeRefs)
		{
			shapeRefs = Enumerable.Empty<ShapeRef>();
			var itemType = method.GetItemType(itemTypeString);
			if (itemType == null)
			{
				return false;
			}

			if (!itemType.DiagramMappings.TryGetValue(diagramTypeString, out var mappings))
			{
				return false;
			}

			shapeRefs = mappings.OrderedShapes;
			return true;
		}
		/// <summary>
		/// Validates the given <paramref name="entity"/> to contain attributes containing an empty value, respecting the given <see cref="KindType"/>.
		/// </summary>
		/// <param name="method">The current <see cref="IMethod"/> configuration.</param>
		/// <param name="entity">The entity to validate.</param>
		/// <param name="kindType">The <see cref="KindType"/>, formerly being also known as "Mode", to apply when validating the object.</param>
		/// <param name="missingAttributes">Out parameter, containing all attribute types having no value set.</param>
		/// <param name="cultures">A collection of <see cref="CultureInfo"/> objects, for which to check the attributes' individual values. <see langword="null"/> will use all data cultures of the entity's storage.</param>
		/// <param name="onlyAttributeType">The name of the specific attribute to be checked, otherwise all Attributes that match the criteria are checked</param>
		/// <returns>Returns <see langword="true"/> if no attribute was missing a value; <see langword="false"/> otherwise. Please have a look at <paramref name="missingAttributes"/> to access the <see cref="IAttributeType"/> instance containing no values.</returns>
		/// <exception cref="ParameterException">method</exception>
		/// <exception cref="ParameterException">entity</exception>
		/// <example>
		/// <para>IMethod method = ...;</para>
		/// <para>IItem item = ...;</para>
		/// <para></para>
		/// <para>if(!method.ValidateAttributesOfKindType(item, KindType.Required, out var missingAttributes))</para>
		/// <para>{</para>
		/// <para>	// Print out missing attributes.</para>
		/// <para>	foreach(var attr in missingAttributes)</para>
		/// <para>	{</para>
		/// <para>		Trace.WriteLine($"Attribute '{attr.Item1.Name}' holds no value.");</para>
		/// <para>	}</para>
		/// <para>}</para>
		/// </example>
		public static bool ValidateAttributesOfKindType(this IMethod method, IEntity entity, KindType kindType, out IEnumerable<Tuple<IAttributeType, IEnumerable<CultureInfo>>> missingAttributes, IEnumerable<CultureInfo> cultures = null, string onlyAttributeType = null)
		{
			if (method == null)
			{
				throw new ParameterException(nameof(method), nameof(ValidateAttributesOfKindType));
			}

			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(ValidateAttributesOfKindType));
			}

			var invalidAttributes = new List<Tuple<IAttributeType, IEnumerable<CultureInfo>>>();
			missingAttributes = invalidAttributes;

			if (cultures == null)
			{
				cultures = entity.Storage.GetDataCultures();
			}
			else
			{
				// The invariant culture is dropped from caller-supplied cultures because invariant
				// attributes are checked separately, and a localized attribute is not expected to
				// hold an invariant value.
				cultures = cultures.Except(CultureInfo.InvariantCulture.YieldThis() );
			}

			var entityType = method.FindEntityType(entity);

			if (entityType == null)
			{
				return true;
			}

			var expectedAttributeRefs = entityType.OrderedAttributeTypes.Where(a =>   (onlyAttributeType == null || a.Key.Equals(onlyAttributeType, StringComparison.OrdinalIgnoreCase))
																					&& a.Kind.HasFlag(kindType))
													.ToHashSet<AttributeTypeRef>(new TypeRefComparer());

			// Exclude all attributes that are declared 'Overridable', if they currently have sufficient kind, meaning they are mandatory
			var overridableKindProvider = entityType.AttributeKindProvider;
			// Only attributes whose static reference carries the Overridable flag are taken from
			// the kind provider; kinds the provider reports for other attributes are ignored.
			var overridableAttributes =  overridableKindProvider?.GetAttributeKinds(method, entity)
																	 .Where(a => entityType.OrderedAttributeTypes
																						   .TryGetFirst(r => r.Key.Equals(a.Key.Key, StringComparison.OrdinalIgnoreCase),
																										out var h)
																				 && h.Kind.HasFlag(KindType.Overridable))
																	 .ToDictionary(kvp => kvp.Key,
																				   kvp => kvp.Value);

			if (overridableAttributes != null)
			{
				// Make sure to retrieve all attribute keys not re-defining the kind
				expectedAttributeRefs.ExceptWith(overridableAttributes.Keys.Where(a =>    onlyAttributeType == null
																						|| a.Key.Equals(onlyAttributeType, StringComparison.OrdinalIgnoreCase)));

				// Make sure to retrieve all keys of those configured attributes, having the expected attribute kind
				expectedAttributeRefs.UnionWith(overridableAttributes.Where(kvp => kvp.Value.HasFlag(kindType))
																	 .Select(kvp => kvp.Key)
																	 .Where(a =>    onlyAttributeType == null
																			     || a.Key.Equals(onlyAttributeType, StringComparison.OrdinalIgnoreCase))
											   );
			}

			// Get actual attribute types
			foreach (var attrRef in expectedAttributeRefs)
			{
				// A method configuration can exclude a single attribute reference from this check
				// by setting a true boolean under this customization key; values that are not
				// booleans are treated as not set.
				if(attrRef.CustomizationData.TryGetValue("ignore-on-ValidateAttributesOfKindType", out var ignoreValue)
					&& ignoreValue is bool ignore
					&& ignore)
					continue;

				var attrType = method.GetAttributeTypeFromRef(attrRef);

				if (attrType.IsInvariantCulture)
				{
					var attribute = entity.GetAttribute(attrRef.Key, CultureInfo.InvariantCulture);

					if (attribute == null || attribute.Value == null || MethodHelper.IsDefaultValue(attrType, attribute) || AttributeUtility.IsEmpty(attribute) )
						invalidAttributes.Add(new Tuple<IAttributeType, IEnumerable<CultureInfo>>(attrType, Enumerable.Empty<CultureInfo>()));
				}
				else
				{
					var invalidCultures = new List<CultureInfo>();
					foreach (var culture in cultures)
					{
						var attribute = entity.GetAttribute(attrRef.Key, culture);

						if (attribute == null || attribute.Value == null  || MethodHelper.IsDefaultValue(attrType, attribute) || AttributeUtility.IsEmpty(attribute))
							invalidCultures.Add(culture);
					}

					if (invalidCultures.IsNotEmpty())
						invalidAttributes.Add(new Tuple<IAttributeType, IEnumerable<CultureInfo>>(attrType, invalidCultures));
				}
			}

			// With onlyAttributeType set, the result only tells whether that attribute is expected
			// for the kind at all, not whether it holds a value. For example, a required but empty
			// single attribute still returns true, and the missing entry is reported in
			// missingAttributes.
			return (invalidAttributes.IsEmpty() && onlyAttributeType == null ) || (onlyAttributeType != null && expectedAttributeRefs.IsNotEmpty() );
		}

		/// <summary>
		/// Validates the given <paramref name="entity"/> to contain no invalid contexts, respecting the given <see cref="KindType"/>.
		/// </summary>
		/// <param name="method">The current <see cref="IMethod"/> configuration.</param>
		/// <param name="entity">The entity to validate.</param>
		/// <param name="kindType">The <see cref="KindType"/>, formerly being also known as "Mode", to apply when validating the object.</param>
		/// <param name="context">The <see cref="IContext"/> providing the authorization scope being used when validating the attribute configuration of the given <paramref name="entity"/>.</param>
		/// <param name="missingContexts">Out parameter, containing all <see cref="RelatedContextBase"/> objects, holding no valid data.</param>
		/// <returns>Returns <see langword="true"/> if no attribute was missing a value; <see langword="false"/> otherwise. Please have a look at <paramref name="missingContexts"/> to access the <see cref="RelatedContextBase"/> instance causing the missing value.</returns>
		/// <exception cref="ParameterException">method</exception>
		/// <exception cref="ParameterException">entity</exception>
		/// <exception cref="ParameterException">context</exception>
		public static bool ValidateContextsOfKindType(this IMethod method, IEntity entity, KindType kindType, IContext context, out IEnumerable<RelatedContextBase> missingContexts)
		{
			if (method == null)
			{
				throw new ParameterException(nameof(method), nameof(ValidateContextsOfKindType));
			}

			if (entity == null)
			{
				throw new ParameterException(nameof(entity), nameof(ValidateContextsOfKindType));
			}

			if (context == null)
			{
				throw new ParameterException(nameof(context), nameof(ValidateContextsOfKindType));
			}

			missingContexts = new List<RelatedContextBase>();
			var entityType = method.FindEntityType(entity);

			if (entityType == null)
			{
				return true;
			}

			// Missing rules, a missing facet or a missing "Detail" view all count as valid, so
			// entities without such configuration always pass.
			var facet = context.Rules?.DetermineFacetByEntityType(entityType.Key);
			var detailFacetView = facet?.Type.OrderedFacetViews.FirstOrDefault(v => v.Key == "Detail");

			// There is no facet configuration or no "Detail" facet view configured -> Nothing to do here
			if (facet == null || detailFacetView == null)
			{
				return true;
			}

			var proxy = ProxyBase.Get(context, entity, null);

			if (proxy == null)
			{
				return true;
			}


			var dataSource = detailFacetView?.DataSource;
			// Groups are read in the editor role as the system user, so the check does not depend
			// on the current user's permissions.
			var sourceToken = new ContextToken(context, Role.Editor, context.Storage.GetSystemUser(), facet, detailFacetView, entityType.Key.YieldThis());

			var facetViewGroups = dataSource?.GetGroups(sourceToken);

			// The result is lazy; IsEmpty evaluates it, and enumerating missingContexts later
			// repeats the Get calls.
			missingContexts = facetViewGroups?.SelectMany(
						g => g.Properties.Select(p => p.GroupItem).OfType<RelatedContextBase>().Where(
									gi => gi.IsOfKindType(method, entity, kindType) && gi.Get(sourceToken, proxy, 1, out var _).IsEmpty()
								)
					);

			return missingContexts.IsEmpty();
		}

		private static string ExtractName(IMethodEntry entry, bool capitalizeFirstCharacter)
		{
			var apiNameMatch = apiNameRegex.Match(entry.Name);
			if (apiNameMatch.Success)
			{
				var cultureInfo = CultureInfo.InvariantCulture;
				// A "last" match is used verbatim apart from the first character. Otherwise the
				// "first" and "additional" captures are lower-cased and title-cased per word and
				// then joined without separators.
				if (apiNameMatch.Groups["last"].Success)
				{
					var value = apiNameMatch.Groups["last"].Value;
					var upper = capitalizeFirstCharacter ? char.ToUpperInvariant(value[0]) : char.ToLowerInvariant(value[0]);
					return upper + value.Substring(1);
				}

				var builder =
						new System.Text.StringBuilder(capitalizeFirstCharacter
														? cultureInfo.TextInfo.ToTitleCase(apiNameMatch.Groups["first"].Value.ToLowerInvariant())
														: apiNameMatch.Groups["first"].Value.ToLowerInvariant());

				var addtionalGroup = apiNameMatch.Groups["additional"];
				if (addtionalGroup.Success)
					foreach (System.Text.RegularExpressions.Capture capture in addtionalGroup.Captures)
						builder.Append(cultureInfo.TextInfo.ToTitleCase(capture.Value.ToLowerInvariant()));

				return builder.ToString();
			}

			// Names the pattern does not match only have their first character's case changed; an
			// empty name throws here.
			var returnValue = capitalizeFirstCharacter ? char.ToUpperInvariant(entry.Name[0]) : char.ToLowerInvariant(entry.Name[0]);
			return returnValue + entry.Name.Substring(1);
		}

		/// <summary>
		/// Retrieves the corresponding <see cref="ShapeRef" /> in one of the <see cref="IDiagramType"/>s behind the <paramref name="diagramTypeString" /> and <paramref name="typeString" />.
		/// </summary>
		/// <param name="method">The current <see cref="IMethod" />.</param>
		/// <param name="diagramTypeString">The diagram type string referring to an <see cref="IDiagramType"/>.</param>
		/// <param name="typeString">The value of <see cref="F:Evvitor.Base.Framework.BusinessObjects.IShape.Type" />.</param>
		/// <param name="diagramMapping">[Output] The found diagram mapping matching the shapes.</param>
		/// <returns>
		/// Returns the <see cref="ShapeRef" />.
		/// </returns>
		private static ShapeRef GetDiagramShapeReference(IMethod method, string diagramTypeString, string typeString, out DiagramMapping diagramMapping)
		{
			diagramMapping = null;

			if (method == null || string.IsNullOrWhiteSpace(diagramTypeString) || string.IsNullOrWhiteSpace(typeString))
			{
				return null;
			}

			// typeString may be either a shape type or an item type name; the missing half is
			// derived through the diagram type.
			method.ShapeTypes.TryGetValue(typeString, out var shapeType);
			method.ItemTypes.TryGetValue(typeString, out var itemType);

			if (shapeType == null && itemType == null)
			{
				return null;
			}

			if (shapeType != null && itemType == null)
			{
				itemType = method.FindItemType(shapeType, diagramTypeString);
			}

			if (shapeType == null && itemType != null)
			{
				shapeType = method.FindShapeType(itemType, diagramTypeString);
			}

			if (shapeType == null)
			{
				return null;
			}

			// itemType can still be null here when a known shape type has no item type in this
			// diagram type; no shape reference is found then.
			if (itemType != null
				&& itemType.DiagramMappings.TryGetValue(diagramTypeString, out var mappings)
				&& mappings.Shapes.TryGetValue(shapeType.Key, out var shapeRef) )
			{
				return shapeRef;
			}

			return null;
		}

		private static IEnumerable<IItem> GetItemConnections(IItem item1, IItem item2,
															 Func<IItemType, bool> connectionItemTypeFilter = null,
															 Direction direction = Direction.Both)
		{
			// The filter is turned into type keys from the method of item1's storage, so the query
			// can run in storage instead of filtering loaded items.
			var connectionItemTypeKeys = connectionItemTypeFilter == null
											? null
											: item1.Storage.GetFromApplicationLayerStorage(als => als.Context.Method)
												   .ItemTypes.Where(t => connectionItemTypeFilter(t.Value)).Select(t => t.Key);
			var query = new ConnectionItemsQuery(item1, item2, direction, connectionItemTypeKeys);
			var success = item1.Storage.Execute(query);

			// A failed query counts as "no connection" rather than an error.
			if (success)
				return query.SearchResult;

			return Enumerable.Empty<IItem>();
		}

		private static bool IsDefaultValue(IAttributeType attributeType, IAttribute attribute)
		{
			// Booleans count as empty when false, so a required checkbox left unchecked is
			// reported as missing. Every other data type is empty when its formatted value is
			// blank or whitespace, for example 0 formats as "0" and is therefore not empty.
			return attributeType.DataType switch
				   {
						AttributeDataType.Boolean => !(bool)attribute.Value,
						var _ => string.IsNullOrWhiteSpace($"{attribute.Value}")
					};
		}

		//hold these in shared and static variables to increase performance with reloads
		private static Regex apiNameRegex = new ApiNameRegexMethodHelperRegex();

		/// <summary>
		/// Compares method entries by exact, case-sensitive Name; two nulls compare unequal. This
		/// only stays consistent with GetHashCode while names are non-null.
		/// </summary>
		public class MethodEntryComparer<TEntryType> : IEqualityComparer<TEntryType>
				where TEntryType : IMethodEntry
		{
			public bool Equals(TEntryType x, TEntryType y)
			{
				if (x != null && y != null)
				{
					return x.Name.Equals(y.Name);
				}

				return false;
			}

			public int GetHashCode(TEntryType obj)
			{
				if (obj != null)
				{
					return obj.Name.GetHashCode();
				}

				return 0;
			}
		}

		/// <summary>
		/// Wraps any object as a selectable value with per-culture texts obtained lazily from the
		/// delegates. Key, Name and TextKey are all the same value.
		/// </summary>
		private class LocalizedSelectableValueWrapper<T> : ISelectableValue
		{
			private readonly Func<T, CultureInfo, string> _getDescription;
			private readonly Func<T, CultureInfo, string> _getDisplayName;
			private readonly Func<T, string> _getKey;
			private readonly Func<T, IAttributeSymbol> _getSymbol;
			private readonly Func<T, CultureInfo, string> _getTooltip;
			private readonly T _t;

			public LocalizedSelectableValueWrapper(T t, Func<T, string> getKey, Func<T, CultureInfo, string> getDisplayName,
				Func<T, CultureInfo, string> getDescription, Func<T, CultureInfo, string> getTooltip, Func<T, IAttributeSymbol> getSymbol)
			{
				_t = t;
				_getKey = getKey;
				_getDisplayName = getDisplayName;
				_getDescription = getDescription;
				_getTooltip = getTooltip;
				_getSymbol = getSymbol;
			}

			/// <summary>
			/// Values are computed on every access, so they follow changes to the wrapped object.
			/// </summary>
			public string Key => _getKey?.Invoke(_t);
			public string Name => this.Key;
			public string RequiredLicense => null;
			public int SortOrder => 0;
			public IAttributeSymbol Symbol => _getSymbol?.Invoke(_t);

			public string TextKey => this.Key;
			/// <summary>
			/// Equality is by key, ignoring case; other must not be null.
			/// </summary>
			public bool Equals(ISelectableValue other) { return StringComparer.OrdinalIgnoreCase.Equals(this.Key, other.Key); }
			public string GetDescription(CultureInfo culture) { return _getDescription?.Invoke(_t, culture); }
			public string GetDisplayName(CultureInfo culture) { return _getDisplayName?.Invoke(_t, culture); }

			public string GetToolTip(CultureInfo culture) { return _getTooltip?.Invoke(_t, culture); }
		}

		/// <summary>
		/// Wraps any object as a selectable value whose TextKey falls back to Key when the delegate
		/// is missing or returns null.
		/// </summary>
		private class SelectableValueWrapper<T> : ISelectableValue
		{
			private readonly Func<T, string> _getKey;
			private readonly Func<T, IAttributeSymbol> _getSymbol;
			private readonly Func<T, string> _getTextKey;
			private readonly T _t;

			public SelectableValueWrapper(T t, Func<T, string> getKey, Func<T, string> getTextKey, Func<T, IAttributeSymbol> getSymbol)
			{
				_t = t;
				_getKey = getKey;
				_getTextKey = getTextKey;
				_getSymbol = getSymbol;
			}

			public string Key => _getKey?.Invoke(_t);
			public string Name => this.Key;
			public string RequiredLicense => null;
			public int SortOrder => 0;
			public IAttributeSymbol Symbol => _getSymbol?.Invoke(_t);
			public string TextKey => _getTextKey?.Invoke(_t) ?? this.Key;

			/// <summary>
			/// Equality is by key, ignoring case, so two values whose keys differ only in case
			/// count as the same entry.
			/// </summary>
			public bool Equals(ISelectableValue other) { return StringComparer.OrdinalIgnoreCase.Equals(this.Key, other.Key); }
		}
	}
}
