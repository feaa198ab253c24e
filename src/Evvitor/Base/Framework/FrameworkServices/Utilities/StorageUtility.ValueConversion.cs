using CacheManager.Core;
using HtmlAgilityPack;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Brotli;
using Evvitor.Base.RegularExpressions;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using DateTime = System.DateTime;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	public static partial class StorageUtility
	{
		public static void SetInitialNamingAttributeValue(this IEntity entity, string value, System.Collections.Generic.IEnumerable<IEntity> secondaryEntities,
			Evvitor.Base.Framework.Services.ContextService.IContext context = null)
		{
			IStorage storage = entity.Storage;

			// All writes share one transaction, and nothing is committed if setting any value
			// throws.
			using (TransactionScope transactionScope = new TransactionScope(storage))
			{
				// Set the name attribute of the entity using its artefact as an indication of its potentially available name attributes, or, if the entity is a named
				// entity, just set its static name property.
				if (entity is INamedEntity)
				{
					((INamedEntity) entity).Name = value;
				}
				else
				{
					IMethod method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
					IEntityType entityType = MethodHelper.FindEntityType(method, entity);

					// Each naming attribute gets the same value in one culture: invariant if the
					// attribute type is invariant, otherwise the current data culture. Other data
					// cultures are left unset.
					foreach (AttributeTypeRef attributeTypeRef in entityType.GetNamingAttributes())
					{
						string attributeType = attributeTypeRef.Key ?? "AT_NAME";
						bool isInvariantCulture = entityType.AttributeTypes[attributeType].IsInvariantCulture;
						CultureInfo culture = isInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture();

						SetAttributeValues(entity, attributeType, culture, value, secondaryEntities);
					}
				}

				transactionScope.Commit();
			}
		}

		public static void SetInitialNamingAttributeValue(this IEntity entity, Func<CultureInfo, string> valueProvider, System.Collections.Generic.IEnumerable<IEntity> secondaryEntities,
			Evvitor.Base.Framework.Services.ContextService.IContext context = null)
		{
			IStorage storage = entity.Storage;

			using (TransactionScope transactionScope = new TransactionScope(storage))
			{
				if (entity is INamedEntity)
				{
					((INamedEntity) entity).Name = valueProvider(CultureInfo.InvariantCulture);
				}
				else
				{
					IMethod method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
					IEntityType entityType = MethodHelper.FindEntityType(method, entity);
					// The context's cultures, when given, take precedence over those read from
					// storage.
					IEnumerable<CultureInfo> dataCultures = context?.DataCultures ?? GetDataCultures(storage);

					// Only the first naming attribute is set here, unlike the string overload,
					// which writes every naming attribute. "AT_NAME" is the fallback when the type
					// names none.
					string attributeTypeName = MethodHelper.GetNamingAttributeTypeName(entityType, out bool isInvariantCulture) ?? "AT_NAME";
					CultureInfo cultureInfo = isInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture();
					// The current data culture is written first. Each other data culture gets its
					// own provider value, and the LCID check below skips the culture already
					// written.
					SetAttributeValues(entity, attributeTypeName, cultureInfo, valueProvider(cultureInfo), secondaryEntities);

					if (!isInvariantCulture)
					{
						foreach (CultureInfo dataCulture in dataCultures)
						{
							if (dataCulture.LCID != cultureInfo.LCID)
								SetAttributeValues(entity, attributeTypeName, dataCulture, valueProvider(dataCulture), secondaryEntities);
						}
					}
				}

				transactionScope.Commit();
			}
		}

		/// <summary>
		/// Sets the last import date of an entity to the specified date.
		/// </summary>
		/// <param name="entity">The entity to be marked as imported.</param>
		/// <param name="newImportDate">The new date.</param>
		[Obsolete("Use SetLastImportDate(this IEntity entity, IStorage storage, DateTime newImportDate)!")]
		public static void SetLastImportDate(this IEntity entity, DateTime newImportDate)
		{
			SetLastImportDate(entity, entity.Storage, newImportDate);
		}

		/// <summary>
		/// Sets the last import date of an entity to the specified date.
		/// </summary>
		/// <param name="entity">The entity to be marked as imported.</param>
		/// <param name="newImportDate">The new date.</param>
		/// <param name="storage">The storage to be used.</param>
		public static void SetLastImportDate(this IEntity entity, IStorage storage, DateTime newImportDate)
		{
			// The storage argument is not used here; the value always goes through the entity
			// itself.
			entity.SetAttributeValue("application/x-attribute.last-import-date", CultureInfo.InvariantCulture, newImportDate, null);
		}

		/// <summary>
		/// Sets the last import date of an entity to the current time.
		/// </summary>
		/// <param name="entity">The entity to be marked as imported.</param>
		[Obsolete("Use SetLastImportDate(this IEntity entity, IStorage storage)!")]
		public static void SetLastImportDate(this IEntity entity)
		{
			SetLastImportDate(entity, entity.Storage);
		}

		/// <summary>
		/// Sets the last import date of an entity to the current time.
		/// </summary>
		/// <param name="entity">The entity to be marked as imported.</param>
		/// <param name="storage">The storage to be used.</param>
		public static void SetLastImportDate(this IEntity entity, IStorage storage)
		{
			SetLastImportDate(entity, storage, DateTime.UtcNow);
		}

		/// <summary>
		/// Sets the Method attribute of the storage to the specified method.
		/// </summary>
		/// <param name="storage">The storage.</param>
		/// <param name="method">The method.</param>
		public static void SetMethod(this IStorage storage, IMethod method)
		{
			storage.SetObject(method);
		}

		/// <summary>
		/// Sets an object with default key in the storage.
		/// </summary>
		/// <typeparam name="TObject">The type of the object.</typeparam>
		/// <param name="storage">The storage.</param>
		/// <param name="o">The object.</param>
		public static void SetObject<TObject>(this IStorage storage, TObject o)
		{
			storage.SetObject(typeof (TObject), null, o);
		}

		/// <summary>
		/// Sets an object in the storage.
		/// </summary>
		/// <typeparam name="TObject">The type of the object.</typeparam>
		/// <param name="storage">The storage.</param>
		/// <param name="key">The key.</param>
		/// <param name="o">The object.</param>
		public static void SetObject<TObject>(this IStorage storage, string key, TObject o)
		{
			storage.SetObject(typeof (TObject), key, o);
		}

		/// <summary>
		/// Sets an object with default key in the storage.
		/// </summary>
		/// <param name="storage">The storage.</param>
		/// <param name="objectType">The type of the object.</param>
		/// <param name="o">The object.</param>
		public static void SetObject(this IStorage storage, Type objectType, object o)
		{
			storage.SetObject(objectType, null, o);
		}

		public static IEnumerable<IStorable> SetSystemAttributeValue(this IEntity entity, string type, object value, CultureInfo culture = null)
		{
			if (entity == null)
				throw new ParameterException(nameof(entity), nameof(SetSystemAttributeValue));

			IStorage storage = entity.Storage;

			// The returned list holds only newly created transient attributes.
			// StoreWithDependencies then stores them together with their transient dependencies.
			IEnumerable<IStorable> attributes = SetTransientAttributeValue(entity, type, culture, value, null, null);
			storage.StoreWithDependencies(attributes);

			return attributes;
		}

		public static System.Collections.Generic.IReadOnlyList<IStorable> SetTransientAttributeValue(this IEntity entity, string type, Func<CultureInfo, object> valueProvider)
		{
			if (entity == null)
				throw new ParameterException(nameof(entity), nameof(SetTransientAttributeValue));

			IStorage storage = entity.Storage;

			IMethod method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);

			// The invariant culture is also used when there is no method or the type is unknown to
			// it, so one call sets a single invariant value instead of one per data culture.
			bool isInvariantCulture = StorageAttributes.IsApplicationAttribute(type) || method == null || !method.AttributeTypes.TryGetValue(type, out IAttributeType attributeTypeMeta)
			                          || attributeTypeMeta.IsInvariantCulture;

			IEnumerable<CultureInfo> cultures = isInvariantCulture ? YieldThis(CultureInfo.InvariantCulture) : GetDataCultures(storage);

			List<IStorable> allChangedStorables = new List<IStorable>();

			foreach (CultureInfo culture in cultures)
			{
				IAttribute attrib = entity.GetAttribute(type, culture);
				object value = valueProvider(culture);

				// An attribute is created only for a non-null value. A null value for a missing
				// attribute is a no-op, and a null value for an existing one deletes it.
				if (attrib == null && value != null)
				{
					attrib = storage.CreateTransientAttribute(entity, type, culture);
				}

				if (attrib != null)
				{
					// Auto attributes are skipped entirely here, even writable ones. This differs
					// from the single-culture overload.
					if (attrib is IAutoAttribute)
						continue;

					if (value != null)
					{
						attrib.Value = value;

						if (attrib.IsTransient)
						{
							allChangedStorables.Add(attrib);
						}
					}
					else
						storage.Delete(attrib.PrimaryKey);
				}
			}

			return allChangedStorables;
		}

		public static IEnumerable<IStorable> SetTransientAttributeValue(this IEntity entity, string type, CultureInfo culture, object value, HashSet<IEntity> changedEntities = null,
			IUser user = null)
		{
			if (entity == null)
				throw new ParameterException(nameof(entity), nameof(SetTransientAttributeValue));

			IStorage storage = entity.Storage;
			List<IStorable> allChangedStorables = new List<IStorable>();

			IAttributeType attributeType = null;
			ApplicationLayerStorage applicationLayerStorage = storage as ApplicationLayerStorage;

			applicationLayerStorage?.Context.Method?.AttributeTypes.TryGetValue(type, out attributeType);

			Type valueType = value?.GetType();
			// An enum whose numeric value is 0 counts as null, so a zero enum deletes or skips the
			// attribute rather than storing 0.
			if (valueType != null && valueType.IsEnum && Enum.ToObject(valueType, 0).Equals(value))
			{
				// Treat enum zero notation as null.
				// Most existing values in the storage are null instead of zero.
				value = null;
			}

			// Culture resolution: application attributes are always invariant, known method
			// attributes follow their IsInvariantCulture flag, and anything else must get an
			// explicit culture or this throws.
			if (culture == null)
			{
				if (StorageAttributes.IsApplicationAttribute(type))
				{
					culture = CultureInfo.InvariantCulture;
				}
				else if (attributeType != null)
				{
					if (attributeType.IsInvariantCulture)
						culture = CultureInfo.InvariantCulture;
					else
						culture = ExternalServices.GetDataCulture();
				}
				else
				{
					throw new InvalidOperationException("In SetTransientAttributeValue the culture " +
					                                    "must be explicitly given, if the storage is not " +
					                                    "application layer storage or the attribute unknown " +
					                                    "in the method.");
				}
			}

			IAttribute attribute = entity.GetAttribute(type, culture);

			if (attribute == null && value != null)
			{
				attribute = storage.CreateTransientAttribute(entity, type, culture);
			}

			// Write only to a non-auto attribute, or to an auto attribute whose CanWrite is true.
			// With a null attribute the left side is false and the null-conditional keeps the
			// right side false, so nothing is written.
			if (attribute != null && !(attribute is IAutoAttribute) || ((IAutoAttribute) attribute)?.CanWrite == true)
			{
				AttributeProxy attributeProxy = attribute as AttributeProxy;
				if (attributeProxy != null)
					attributeProxy.SetValue(value, changedEntities, user);
				else
					attribute.Value = value;

				// The empty test comes from the method's data type when it is known, otherwise
				// from null. An empty value deletes the stored attribute instead of keeping an
				// empty row. Only transient attributes are returned, because persisted ones are
				// already stored.
				if ((attributeType != null) ? !attributeType.DataType.IsEmpty(value) : (value != null))
				{
					if (attribute.IsTransient)
					{
						allChangedStorables.Add(attribute);
					}
				}
				else
					storage.Delete(attribute.PrimaryKey);
			}

			return allChangedStorables;
		}

		public static void SetVersionPredecessor(this IEntity entity, IStorage storage, IEntity mother)
		{
			if (entity == null)
				throw new ParameterException(nameof(entity), nameof(SetVersionPredecessor));

			if (storage == null)
				throw new ParameterException(nameof(storage), nameof(SetVersionPredecessor));

			// A null mother clears the predecessor link, because the value is stored as null.
			entity.SetAttributeValue("application/x-attribute.version-predecessor", CultureInfo.InvariantCulture, mother != null ? mother.OriginKey : null, null);
		}

		/// <summary>
		/// Stores the transient storable's themselves and additionally all their transient dependencies (recursively).
		/// </summary>
		/// <param name="storage">The storage.</param>
		/// <param name="transientStorables">The transient storable's.</param>
		public static void StoreWithDependencies(this IStorage storage, params IStorable[] transientStorables)
		{
			storage.StoreWithDependencies(transientStorables);
		}

		public static bool SupportBulkImport(this IStorage storage)
		{
			IStorageBulkImport storageBulkImport;

			return storage.SupportBulkImport(out storageBulkImport);
		}

		public static bool SupportBulkImport(this IStorage storage, out IStorageBulkImport bulkImportStorage)
		{
			if (storage == null)
				throw new ParameterException(nameof(storage), nameof(SupportBulkImport));

			// Real storage must be checked, except that the grains and / or pull storage caching do not support bulk import.
			bulkImportStorage = GetRealStorage(storage).TryCast<IStorageBulkImport>();

			return bulkImportStorage?.CanRunBulkImport ?? false;
		}

		public static bool ToBoolean(object value)
		{
			bool transformedValue;

			TryToBoolean(value, out transformedValue);

			return transformedValue;
		}

		public static CombinedValue ToCombinedValue(CultureInfo culture, object value)
		{
			CombinedValue transformedValue;

			ToCombinedValue(culture, value, out transformedValue);

			return transformedValue;
		}

		public static bool ToCombinedValue(CultureInfo culture, object value, out CombinedValue result)
		{
			result = new CombinedValue()
			{
				FloatPart = 0f,
				SelectionValuePart = null
			};

			if (value == null)
				return false;

			CombinedValue combinedValue = value as CombinedValue;

			if (combinedValue != null)
			{
				result = combinedValue;
			}
			else
			{
				string stringValue = value as string;

				if (stringValue != null)
				{
					// The format is exactly "float;selection". For example "1.5;SEL" in the
					// invariant culture gives FloatPart 1.5 and SelectionValuePart "SEL". Any
					// other part count fails and leaves the defaults of 0 and null.
					string[] parts = stringValue.Split(';');

					if (parts.Length != 2)
						return false;

					float tmp;
					if (!float.TryParse(parts[0], System.Globalization.NumberStyles.Float, culture ?? CultureInfo.InvariantCulture, out tmp))
						return false;
					result.FloatPart = tmp;
					result.SelectionValuePart = parts[1];
				}
				else
					return false;
			}

			return true;
		}

		public static DateTime ToDate(CultureInfo culture, object value)
		{
			DateTime transformedValue;

			TryToDate(culture, value, out transformedValue);

			return transformedValue;
		}

		public static double ToDouble(CultureInfo culture, object value)
		{
			double transformedValue;

			TryToDouble(culture, value, out transformedValue);

			return transformedValue;
		}

		public static int ToInteger(CultureInfo culture, object value)
		{
			int transformedValue;

			TryToInteger(culture, value, out transformedValue);

			return transformedValue;
		}

		public static LinksValue ToLinksValue(object value)
		{
			LinksValue linksValue = value as LinksValue;

			if (linksValue != null)
				return linksValue;

			LinksValue transformedValue = new LinksValue();

			if (value == null)
				return transformedValue;

			// Serialized link data is tried first. Only if that fails is a non-blank string taken
			// as one link, using the string as both target and title.
			if (transformedValue.TryDeserialize(value.ToString()))
				return transformedValue;

			string stringValue = value as string;

			if (stringValue != null && !string.IsNullOrWhiteSpace(stringValue))
				transformedValue.AddLink(stringValue, stringValue, MimeTypeUtility.GetMIMEType(stringValue));

			return transformedValue;
		}

		public static IEnumerable<string> ToMultiSelectionValue(CultureInfo culture, object value)
		{
			IEnumerable<string> transformedValue;

			ToMultiSelectionValue(culture, value, out transformedValue);

			return transformedValue;
		}

		public static bool ToMultiSelectionValue(CultureInfo culture, object value, out IEnumerable<string> result)
		{
			result = Enumerable.Empty<string>();

			if (value == null)
				return false;

			IEnumerable<string> enumerableValue = value as IEnumerable<string>;

			if (enumerableValue != null)
				result = enumerableValue;
			else
			{
				string stringValue = value as string;

				// Empty entries are dropped, so "a;;b;" gives a and b.
				if (stringValue != null)
					result = stringValue.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				else
					return false;
			}

			return true;
		}

		public static string ToText(object value)
		{
			string transformedValue = string.Empty;

			if (value == null)
				return transformedValue;

			transformedValue = value.ToString();

			return transformedValue;
		}

		public static DateTime ToTime(CultureInfo culture, object value)
		{
			DateTime transformedValue;

			TryToTime(culture, value, out transformedValue);

			return transformedValue;
		}

		public static TimeSpan ToTimeSpan(object value)
		{
			TimeSpan transformedValue;

			TryToTimeSpan(value, out transformedValue);

			return transformedValue;
		}

		public static DateTime ToTimeStamp(CultureInfo culture, object value)
		{
			DateTime transformedValue;

			TryToTimeStamp(culture, value, out transformedValue);

			return transformedValue;
		}

		public static string ToXhtml(object value)
		{
			string stringValue = ToText(value);

			return ToXhtml(stringValue);
		}

		public static string ToXhtml(string textValue)
		{
			// Cells with only a space inside will produce errors on input
			textValue = textValue?.Trim() ?? String.Empty;
			
			StringWriter result = new StringWriter();

			HtmlDocument document = new HtmlDocument()
			{
				OptionCheckSyntax = true,
				OptionFixNestedTags = true,
				OptionAutoCloseOnEnd = true
			};

			document.LoadHtml(textValue);

			HtmlNodeCollection collection = document.DocumentNode.ChildNodes;

			// Drops XML declarations (as a node or as escaped text), blank text nodes, comments
			// and nodes whose name contains "data-", so they cannot block the single-root check
			// below. The list is built before removal because the child collection cannot change
			// while it is enumerated.
			var nodes = collection.Where(n => n.Name == "?xml"
			                                  || (n.Name == "#text" && n.InnerText.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
			                                  || (n.NodeType == HtmlNodeType.Text && n.InnerText.Trim().Length == 0)
			                                  || n.NodeType == HtmlNodeType.Comment
			                                  || n.Name.Contains("data-")
			                             ).ToList();

			RemoveDataAttributesFromChildNodes(collection);
			
			foreach (HtmlNode node in nodes)
			{
				node.Remove();
			}

			// Make the content an element.
			HtmlNodeCollection documentContent = document.DocumentNode.ChildNodes;

			// XHTML output needs one root element. Several top-level nodes, or bare text such as
			// "a <b>b</b>", are wrapped in a div and parsed again; content that is already one
			// element stays as it is.
			if (documentContent.Count != 1 || documentContent[0].NodeType != HtmlNodeType.Element)
				document.LoadHtml("<div>" + document.DocumentNode.InnerHtml + "</div>");

			// Output with minor tweaks for better XHTML conformance.
			document.OptionDefaultStreamEncoding = Encoding.Unicode;
			document.OptionOutputAsXml = true;
			document.Save(result);

			// Reverse the escaping the encoder does for the inner XML.
			ReplaceToXhtmlRegex regex = new ReplaceToXhtmlRegex();

			// Entity references that the XML writer produced are turned back into literal
			// characters. A reference that already stood in the trimmed input, or one in
			// _keepEncodedCharacters, keeps its encoded form. Vertical tabs (#11 / #x0b) are
			// dropped because they cannot appear in XML 1.0.
			return regex.Replace(result.ToString(),
				m =>
				{
					// Only replace chars that will not re-encode wrong in xml
					if (m.Groups["chr"].Success)
					{
						string chrCode = m.Groups["chr"].Value;
						if ((chrCode.Equals("#11", StringComparison.Ordinal) ||
						     chrCode.Equals("#x0b", StringComparison.OrdinalIgnoreCase)))
						{
							//Remove the 0x0b(vertical tab) character
							return string.Empty;
						}
						else if (!_keepEncodedCharacters.Contains(chrCode) && !textValue.Contains(m.Value))
						{
							return "&" + chrCode + ";";
						}
					}
					return m.Value;
				});
		}

		public static bool TryGetAttributeDataType(this IStorage storage, string attributeType, out AttributeDataType attributeDataType)
		{
			IAttributeType attributeTypeMeta;

			return storage.TryGetAttributeDataType(attributeType, out attributeDataType, out attributeTypeMeta);
		}

		public static bool TryGetAttributeDataType(this IStorage storage, string attributeTypeString, out AttributeDataType attributeDataType, out IAttributeType attributeType)
		{
			attributeDataType = AttributeDataType.Unknown;
			attributeType = null;

			if (string.IsNullOrEmpty(attributeTypeString))
				return false;

			// Is application attribute
			if (StorageAttributes.IsApplicationAttribute(attributeTypeString))
			{
				attributeType = StorageAttributes.GetApplicationAttributeType(attributeTypeString);

				if (attributeType == null)
					return true;

				attributeDataType = attributeType.DataType;

				return true;
			}

			// Is dynamic attribute
			if (StorageAttributes.IsDynamicAttribute(attributeTypeString))
			{
				IItem dynamicAttributeItem = GetDynamicAttributeItem(storage, attributeTypeString);

				attributeType = new DynamicAttributeType(dynamicAttributeItem);
				attributeDataType = attributeType.DataType;

				return true;
			}

			if (!MethodHelper.TryGetAttributeType(storage.GetFromApplicationLayerStorage(als => als.Context.Method), attributeTypeString, out attributeType))
				return false;

			attributeDataType = attributeType.DataType;

			return true;
		}

		public static string TryGetDebuggingName(this IEntity entity, bool removeLineBreaks = true)
		{
			try
			{
				return entity.GetDebuggingName(removeLineBreaks);
			}
			catch (Exception ex)
			{
				ex.LogException();
				// The $ markers set the fallback text apart from a real name, and the exception is
				// logged instead of being raised.
				return "$" + ex.GetType().Name + ": Unable to determine the name.$";
			}
		}

		public static bool TryGetObject<TObject>(this IStorage storage, string key, out TObject obj)
		{
			obj = storage.GetObject<TObject>(key);

			// A stored value equal to default(TObject) (null, 0 or false) is reported as not
			// found.
			return !EqualityComparer<TObject>.Default.Equals(obj, default(TObject));
		}

		public static bool TryGetEvvitorConfigurationTemplate(this IStorage storage, out EvvitorConfigurationTemplate template)
		{
			template = storage.GetObject<EvvitorConfigurationTemplate>(null);

			return !EqualityComparer<EvvitorConfigurationTemplate>.Default.Equals(template, null);
		}

		public static bool TryLoadByOriginKey<TEntity>(this IStorage storage, string originKey, out TEntity entity)
			where TEntity : class, IEntity
		{
			if (string.IsNullOrWhiteSpace(originKey) || storage == null)
			{
				entity = default(TEntity);

				return false;
			}

			IPrimaryKey primaryKey = storage.GetPrimaryKeyByOriginKey(originKey);

			if (primaryKey != null)
			{
				TEntity result = primaryKey.Load() as TEntity;

				if (result != null)
				{
					// EnsureOriginKey may return a different instance, and a null result counts as
					// failure.
					result = result.EnsureOriginKey();
					entity = result;

					return entity != null;
				}
			}

			entity = default(TEntity);

			return false;
		}

		public static bool TrySetAttributeValue(this IEntity entity, string type, object value, CultureInfo culture = null)
		{
			if (entity == null)
				return false;

			try
			{
				entity.SetAttributeValue(type, culture, value);

				return true;
			}
			catch (Exception)
			{
				// Every exception is swallowed, so a false result does not say why the write
				// failed.
				return false;
			}
		}

		public static bool TryToBoolean(object value, out bool result)
		{
			result = false;

			if (value == null)
				return false;

			if (value is bool)
				result = (bool) value;
			else
			{
				try
				{
					result = Convert.ToBoolean(value);
				}
				catch
				{
					return false;
				}
			}

			return true;
		}

		public static bool TryToDate(CultureInfo culture, object value, out DateTime result)
		{
			result = DateTime.MinValue;

			if (value == null)
				return false;

			if (value is DateTime)
			{
				DateTime dateTimeValue = (DateTime) value;
				result = dateTimeValue;
			}
			else
			{
				string stringValue = value as string;

				if (stringValue != null)
				{
					// Always use invariant culture to parse a date. Otherwise the year might be parsed as 2-digit in other cultures.
					if (!DateTime.TryParseExact(stringValue, "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out result))
					{
						if (!DateTime.TryParse(stringValue, culture ?? CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
							return false;
					}
				}
				else
				{
					try
					{
						result = Convert.ToDateTime(value);
					}
					catch
					{
						return false;
					}
				}
			}

			return true;
		}

		public static bool TryToDouble(CultureInfo culture, object value, out double result)
		{
			result = 0.0;

			if (value == null)
				return false;

			if (value is float)
				result = (float) value;
			else if (value is double)
				result = (double) value;
			else
			{
				string stringValue = value as string;

				if (stringValue != null)
				{
					if (!double.TryParse(stringValue, NumberStyles.Any, culture ?? CultureInfo.InvariantCulture, out result))
						return false;
				}
				else
				{
					try
					{
						result = Convert.ToDouble(value);
					}
					catch
					{
						return false;
					}
				}
			}

			return true;
		}

		public static bool TryToInteger(CultureInfo culture, object value, out int result)
		{
			result = 0;

			if (value == null)
				return false;

			if (value is int)
				result = (int) value;
			else
			{
				string stringValue = value as string;

				if (stringValue != null)
				{
					try
					{
						// Strings are parsed as double and rounded with banker's rounding. "2.5"
						// gives 2 and "3.5" gives 4. Values outside the int range throw and return
						// false.
						result = checked((int) Math.Round(Convert.ToDouble(stringValue, culture ?? CultureInfo.InvariantCulture)));
					}
					catch
					{
						return false;
					}
				}
				else
				{
					try
					{
						result = Convert.ToInt32(value);
					}
					catch
					{
						return false;
					}
				}
			}

			return true;
		}

		public static bool TryToTime(CultureInfo culture, object value, out DateTime result)
		{
			result = DateTime.MinValue;

			if (value == null)
				return false;

			if (value is DateTime)
				result = (DateTime) value;
			else
			{
				string stringValue = value as string;

				if (stringValue != null)
				{
					// NoCurrentDateDefault keeps the date part at 0001-01-01, so only the time
					// part carries meaning.
					if (!DateTime.TryParseExact(stringValue, "HH:mm:ss.fff", CultureInfo.InvariantCulture,
						DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.AssumeLocal, out result))
					{
						if (!DateTime.TryParse(stringValue, culture ?? CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.AssumeLocal, out result))
							return false;
					}
				}
				else
				{
					try
					{
						result = Convert.ToDateTime(value);
					}
					catch
					{
						return false;
					}
				}
			}

			return true;
		}

		public static bool TryToTimeSpan(object value, out TimeSpan result)
		{
			result = TimeSpan.Zero;

			if (value == null)
				return false;

			if (value is TimeSpan)
				result = (TimeSpan) value;
			else
			{
				string stringValue = value as string;

				if (stringValue != null)
				{
					// Accept timespan format with ";" in it.
					if (!TimeSpan.TryParseExact(stringValue, "d\\;h\\;m\\;s\\;FFF", CultureInfo.InvariantCulture, out result))
					{
						if (!TimeSpan.TryParse(stringValue, out result))
							return false;
					}
				}
				else
					return false;
			}

			return true;
		}

		public static bool TryToTimeStamp(CultureInfo culture, object value, out DateTime result)
		{
			result = DateTime.MinValue;

			if (value == null)
				return false;

			if (value is DateTime)
				result = (DateTime) value;
			else
			{
				string stringValue = value as string;

				if (stringValue != null)
				{
					// The local (time) part of the stamp is always in invariant culture.
					if (!DateTime.TryParseExact(stringValue, "HH:mm:ss.fff;MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out result))
					{
						if (!DateTime.TryParse(stringValue, culture ?? CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out result))
							return false;
					}
				}
				else
				{
					try
					{
						result = Convert.ToDateTime(value);
					}
					catch
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Calculates a key inside a certain table with a certain object type.
		/// </summary>
		/// <typeparam name="TObject">The type of the table.</typeparam>
		/// <param name="storage">The storage.</param>
		/// <param name="untypedKey">The untyped key.</param>
		/// <returns>
		/// The calculated key.
		/// </returns>
		public static string TypeKey<TObject>(this IStorage storage, string untypedKey)
		{
			return storage.TypeKey(typeof (TObject), untypedKey);
		}

		/// <summary>
		/// Calculates a key inside a certain table with a certain object type.
		/// </summary>
		/// <param name="storage">The storage.</param>
		/// <param name="type">The type of the table.</param>
		/// <param name="untypedKey">The untyped key.</param>
		/// <returns>
		/// The calculated key.
		/// </returns>
		public static string TypeKey(this IStorage storage, Type type, string untypedKey)
		{
			if (type == null)
				return null;

			// A blank untyped key gives the bare full type name. Otherwise the key is
			// "FullName.key".
			string typedKey = string.IsNullOrWhiteSpace(untypedKey) ? type.FullName : string.Format("{0}.{1}", type.FullName, untypedKey);

			return typedKey;
		}

		public static string UntypeKey<TObject>(this IStorage storage, string typedKey)
		{
			return storage.UntypeKey(typeof (TObject), typedKey);
		}

		/// <summary>
		/// Calculates the untyped key of a typed key.
		/// </summary>
		/// <param name="storage">The storage.</param>
		/// <param name="type">The type.</param>
		/// <param name="typedKey">The typed key.</param>
		/// <returns></returns>
		/// <remarks>
		/// Note this function will unconditionally remove the leading type. So if calling this function with origin key (@MO, type Method) the result becomes (O). If you want to ensure the full type name is part of the
		/// key, call the TypeKey function first.
		/// </remarks>
		public static string UntypeKey(this IStorage storage, Type type, string typedKey)
		{
			if (type == null)
				throw new ParameterException(nameof(type), nameof(UntypeKey));

			if (typedKey == null)
				return string.Empty;

			// Every occurrence of the type name is removed, not only a leading one. A leftover
			// separator dot from TypeKey is then stripped.
			string untypedKey = typedKey.Replace(type.FullName, string.Empty);

			// In cases where storage is not yet determined if full type name exists
			if (untypedKey.StartsWith("."))
				return untypedKey.Substring(1);

			return untypedKey;
		}

		public static string UntypeKey(this IStorage storage, string typedKey)
		{
			// Keeps the text after the last dot. Without a dot, index -1 returns the whole key. A
			// null key throws.
			var index = typedKey.LastIndexOf('.');
			return typedKey.Substring(index + 1);
		}
	}
}
