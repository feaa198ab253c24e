/*
 * Extension helpers over entities, diagrams and storages that check key uniqueness, validate and
 * load origin keys, read data cultures, resolve attribute placeholders in diagram XML, retype
 * event shapes, unlink diagrams from version graphs, flatten line breaks, save and serialize. Most
 * setters end in one path: the four-argument SetAttributeValue builds storables with
 * SetTransientAttributeValue and hands them to StoreWithDependencies. Attribute types whose key
 * starts with "application/x-attribute." take SetSystemAttributeValue with the invariant culture
 * instead. Origin-key helpers at the end only forward to RelatedEntitiesContext.
 */
using Evvitor.Base.RegularExpressions;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Serialization.BasicXml;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Web;
using HtmlAgilityPack;
using Newtonsoft.Json;
namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
	public static partial class StorageUtility
	{
		/// <summary>
		/// Checks whether the key attribute values of the given entity identify exactly one entity
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="method"></param>
		/// <returns></returns>
		public static Boolean IsUnique<TEntity>(this TEntity entity, IMethod method)
			where TEntity : IEntity
		{
			//Argument checking
			if (entity == null || method == null)
				return false;
			// An entity whose type the method cannot resolve is treated as unique, as is a type
			// without key attributes.
			IEntityType entityType = MethodHelper.FindEntityType(method, entity);
			//entitytype null?
			if (entityType == null)
				return true;
			// Collects every origin key that matched at least one key attribute; the per-attribute
			// sets below then show which keys matched all of them.
			HashSet<String> foundOriginKeys = new HashSet<String>();

			// Each key attribute maps to its attribute type and to the set of origin keys whose
			// value for that attribute equals the entity's value. A key repeated in
			// OrderedAttributeTypes would make ToDictionary throw.
			Dictionary<String, Tuple<IAttributeType, HashSet<String>>> keyAttributes
				//Get the key attribute types
				= entityType.OrderedAttributeTypes
				//Take only key attribute types 
				.Where(a => a.Kind.HasFlag(KindType.Key))
				//Map each key to its attribute type and the origin keys found for it
				.ToDictionary(a => a.Key, a => Tuple.Create(entityType.AttributeTypes[a.Key], new HashSet<String>()));
			//Found any key attribute types?
			if (keyAttributes.Count == 0)
				return true;

			foreach (KeyValuePair<String, Tuple<IAttributeType, HashSet<String>>> p in keyAttributes)
			{
				// The value is read in the invariant culture for invariant attribute types and
				// otherwise in the data culture. The same rule is used for the query filter and
				// for the comparison below, so all three agree on the culture.
				Object attributeValue = GetAttributeValue(entity, p.Key, p.Value.Item1.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture());
				// Searches the entity's own storage for entities of the same type with an equal
				// value, with PermissionType.None on the search. Because only results of type
				// TEntity are kept, other entity kinds never count.
				foreach (TEntity e in entity.Storage
					.UseFindArgs()
					.WithTypeStrings(entityType.Name)
					.Filter(new ViewAttributeFilter(p.Key, attributeValue, ViewAttributeFilter.ViewAttributeFilterOperator.Equals))
					.WithCulture(p.Value.Item1.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture())
					.WithPermissionType(PermissionType.None)
					.Execute().OfType<TEntity>())
				{
					// This compares values, not object references, so boxed or freshly loaded
					// values count as a match when they are equal. The storage
					// filter above has already matched on the value.
					if (Object.Equals(attributeValue, GetAttributeValue(e, p.Key, p.Value.Item1.IsInvariantCulture ? CultureInfo.InvariantCulture : ExternalServices.GetDataCulture())))
					{
						if (!foundOriginKeys.Contains(e.OriginKey))
						{
							foundOriginKeys.Add(e.OriginKey);
						}

						// Records that this origin key matched the current key attribute; the
						// final check needs this per-attribute set.
						p.Value.Item2.Add(e.OriginKey);
					}
				}
			}

			// True only when exactly one origin key appears in every attribute's set. Example with
			// keys A and B: X matches A and B, Y matches only A, so only X counts and the result
			// is true. Zero or two such keys give false.
			return foundOriginKeys.Count(originKey => keyAttributes.All(p => p.Value.Item2.Contains(originKey))) == 1;
		}

		/// <summary>
		/// Checks if the value of the given dynamic attribute type is valid
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="type"></param>
		/// <returns></returns>
		public static Boolean IsValidDynamicAttributeType(this IEntity entity, String type)
		{
			//Null entity?
			if (entity == null)
				throw new ParameterException("entity", "IsValidDynamicAttributeType");

			//Only entity proxies have dynamic attribute types!
			if (!(entity is EntityProxy))
				return false;
			// Only an EntityProxy gets this far; the cast cannot fail.
			EntityProxy dynamicEntity = entity as EntityProxy;

			return dynamicEntity.GetDynamicAttributeTypes().ContainsKey(type);
		}

		/// <summary>
		/// Checks if the given key is really a GuId that can be used as an origin key for an IEntity.
		/// </summary>
		public static Boolean IsValidOriginKeyFormat(this String keyToValidate)
		{
			Guid tryToParse;

			// Guid.TryParse accepts the usual GUID layouts and returns false for null or malformed
			// text; the parsed value itself is discarded.
			return Guid.TryParse(keyToValidate, out tryToParse);
		}

		/// <summary>
		/// Loads the entity with the given origin key from a given storage.
		/// </summary>
		public static TEntity LoadByOriginKey<TEntity>(this IStorage storage, String originKey)
			where TEntity : class, IEntity
		{
			TEntity entity;

			// A failed lookup yields null rather than an exception, so callers must check the
			// result.
			if (!TryLoadByOriginKey(storage, originKey, out entity))
			{
				return null;
			}

			return entity;
		}

		/// <summary>
		/// Builds a map from LCID to its culture setting, read from the storage at the bottom of
		/// any backing chain.
		/// </summary>
		public static IDictionary<int, DataCultureSetting> LoadDataCultures(this IStorage storage)
		{
			//Argument checking
			if (storage == null)
				throw new ParameterException("storage", "LoadDataCultures");

			// Unwraps storage wrappers layer by layer until the storage no longer has a backing
			// storage.
			while (storage is IStorageBacking)
			{
				storage = (storage as IStorageBacking).BackingStorage;

				// Bulk data is replaced by its target storage when one is set. If that target is
				// itself a backing wrapper, the loop keeps unwrapping it.
				if (storage is BulkData data)
				{
					storage = data.TargetStorage ?? storage;
				}
			}

			//Load data cultures of the storage.
			var dataCultures = new Dictionary<int, DataCultureSetting>();
			// Reads culture configuration items; an LCID of 0 is skipped and never enters the map.
			foreach(var item in storage.FindEntities<IItem>(null, new[] { "OTX_CONFIG_CULTURE" }, null))
			{
				int lcid = item.GetAttributeValue<int>("ATX_LCID");
				if (lcid != 0)
				{
					bool isDefault = item.GetAttributeValue<bool>("ATX_CULTURE_IS_DEFAULT");
					dataCultures.GetOrAdd(lcid, d => new DataCultureSetting(lcid, isDefault));
				}
			}

			return dataCultures;
		}

		/// <summary>
		/// Replaces each placeholder that the StorageUtilityRegex finds in the XML with the
		/// localized attribute value it names. Empty or null input gives an empty string, and a
		/// missing culture falls back to the data culture.
		/// </summary>
		public static String LocalizeXml(this IDiagram diagram, String xml, Boolean forSvgDisplay, Role role, IContext context, IUser user, CultureInfo culture = null)
		{
			if (String.IsNullOrEmpty(xml))
				return "";

			var storage = diagram.Storage;
			if (culture == null)
			{
				culture = ExternalServices.GetDataCulture();
			}
			// The 1x1 bitmap only supplies a Graphics object, which every replacement passes to
			// AdjustStringForLocalizeXmlOutput along with font and size. Both are disposed once
			// all matches are done.
			using (var bitmap = new Bitmap(1, 1))
			using (var graphics = Graphics.FromImage(bitmap))
			{
				var regex = new StorageUtilityRegex();
				var result = regex.Replace(xml, match =>
				{
					// Each match names an attribute type and the origin key of the entity holding
					// the value.
					var attributeTypeId = match.Groups["attributeType"].Value;
					var originKey = match.Groups["originKey"].Value;
					// The attribute type comes from the method of the application layer storage
					// and is not checked for null before use.
					var attributeType = GetFromApplicationLayerStorage(storage, als => als.Context.Method).GetAttributeType(attributeTypeId);
					var entity = storage.LoadByOriginKey<IEntity>(originKey);
					String attributeValueString;
					IShape shape = null;
					FontInfo? fontInfo = null;
					SizeF size = SizeF.Empty;
					// Only items have shapes on a diagram. The first shape of the item supplies
					// font and pixel size, and its own attribute values act as a fallback.
					if (entity is IItem item)
					{
						shape = diagram.GetShapesOf(item).FirstOrDefault();
						var attributeDisplay = shape?.GetAttributeDisplay(attributeTypeId);
						fontInfo = attributeDisplay?.FontStyle?.GetCurrentCultureFontOrDefault();
						if (attributeDisplay is IAttributeDisplay2 attributeDisplay2)
						{
							size = attributeDisplay2.Size.ToPixel(GraphicUtility.RoundingType.RoundToDotZero);
						}
					}
					if (attributeType.IsInvariantCulture)
					{
						// Invariant attributes read the entity first, then the shape, and end in
						// an empty string when both are missing.
						attributeValueString = (entity?.FindAttributeValue(attributeTypeId, CultureInfo.InvariantCulture, role, context, user) ?? shape?.FindAttributeValue(attributeTypeId, CultureInfo.InvariantCulture, role, context, user))?.ToString() ?? "";
					}
					else
					{
						// Fallback chain for localized attributes: requested culture, then the
						// storage's default culture, then the first non-empty value across
						// cultures ordered by LCID, then the shape. Example: German requested,
						// English default, value only in French, so the third step finds the
						// French text.
						attributeValueString = entity?.FindAttributeValue(attributeTypeId, culture, role, context, user)?.ToString();
						CultureInfo originalCulture = ExternalServices.GetDefaultDataCulture(storage);
						if (attributeType.IsEmpty(attributeValueString) && culture != originalCulture)
						{
							attributeValueString = entity?.FindAttributeValue(attributeTypeId, originalCulture, role, context, user)?.ToString();
						}
						if (String.IsNullOrEmpty(attributeValueString))
						{
							attributeValueString = entity?.GetAttributes(new[] { attributeTypeId }).OrderBy(a => a.Culture.LCID).FirstOrDefault(a => !a.IsEmpty())?.Value?.ToString();
						}
						if (String.IsNullOrEmpty(attributeValueString))
						{
							attributeValueString = (shape?.FindAttributeValue(attributeTypeId, culture, role, context, user) ?? shape?.FindAttributeValue(attributeTypeId, originalCulture, role, context, user))?.ToString();
						}
					}
					// Plain values are HTML-encoded for SVG output; HTML values keep their markup
					// and also skip line-break replacement.
					if (forSvgDisplay && attributeType.DataType != AttributeDataType.Html)
					{
						attributeValueString = HttpUtility.HtmlEncode(attributeValueString);
					}
					var replaceBreaks = attributeType.DataType != AttributeDataType.Html;

					return AdjustStringForLocalizeXmlOutput(attributeValueString, replaceBreaks, graphics, fontInfo, size, forSvgDisplay);
				});
				return result;
			}
		}

		public static Boolean NeedsExplicitSaving(this IStorage storage)
		{
			if (storage == null)
			{
				throw new ArgumentNullException("storage");
			}

			// Explicit saving depends on the unwrapped real storage, not on the wrapper passed in.
			return GetRealStorage(storage) is IStorageSaving;
		}

		public static TEntity NewOriginKey<TEntity>(this TEntity entity)
			where TEntity : class, IEntity
		{
			entity.OriginKey = Guid.NewGuid().ToString();

			return entity;
		}

		/// <summary>
		/// Retypes shapes that match sourceType, where Item1 is the shape type and Item2 the item
		/// type. A shape with no structure-building targets and exactly one structure-building
		/// source becomes an end event. The reverse case becomes a start event. Other shapes are
		/// checked against the rule types for a condition.
		/// </summary>
		public static IEnumerable<IStorable> ParseEventShapes(this IDiagram diagram, IStorage storage, Tuple<String, String> sourceType, Tuple<String, String> startEventType, Tuple<String, String> endEventType, Tuple<String, String> conditionType, IEnumerable<String> ruleTypes)
		{
			List<IStorable> result = new List<IStorable>();

			IMethod method = GetFromApplicationLayerStorage(storage, als => als.Context.Method);
			// ToList takes a snapshot, because ReplaceShape and type changes alter the diagram's
			// shapes while the loop runs.
			foreach (IShape shape in diagram.GetShapes().ToList())
			{
				if (shape.Type == sourceType.Item1 && shape.Item.Type == sourceType.Item2)
				{
					if (!shape.GetConnectedTargetShapes().Any(x => x.IsStructureBuilding()))
					{
						if (shape.GetConnectedSourceShapes().Count(x => x.IsStructureBuilding()) == 1)
						{
							IShapeType newShapeType = method.ShapeTypes[endEventType.Item1];
							// When One() holds for the item's shapes, the shape is converted in
							// place and the item is retyped as well. Otherwise
							// ShapeUtility.ReplaceShape swaps only this shape.
							if (shape.Item.GetShapes().One())
							{
								shape.Type = endEventType.Item1;
								// Brush, pen and size are reset to the first defaults of the new
								// shape type.
								shape.Brush = newShapeType.DefaultBrushes.First();
								shape.Pen = newShapeType.DefaultPens.First();
								shape.Size = newShapeType.DefaultSize;

								// Attribute displays of the old shape type are deleted rather than
								// carried over.
								foreach (IAttributeDisplay display in shape.GetAttributeDisplays())
								{
									storage.Delete(display.PrimaryKey);
								}

								shape.Item.Type = endEventType.Item2;
							}
							else
							{
								ShapeUtility.ReplaceShape(shape, storage, endEventType.Item1);
							}

							// A shape that became an end event is not examined for the start-event
							// or condition cases.
							continue;
						}
					}

					// Mirror of the end-event case: no structure-building sources and exactly one
					// structure-building target.
					if (!shape.GetConnectedSourceShapes().Any(x => x.IsStructureBuilding()))
					{
						if (shape.GetConnectedTargetShapes().Count(x => x.IsStructureBuilding()) == 1)
						{
							IShapeType newShapeType = method.ShapeTypes[startEventType.Item1];
							if (shape.Item.GetShapes().One())
							{
								shape.Type = startEventType.Item1;
								shape.Brush = newShapeType.DefaultBrushes.First();
								shape.Pen = newShapeType.DefaultPens.First();
								shape.Size = newShapeType.DefaultSize;

								foreach (IAttributeDisplay display in shape.GetAttributeDisplays())
								{
									storage.Delete(display.PrimaryKey);
								}

								shape.Item.Type = startEventType.Item2;
							}
							else
							{
								ShapeUtility.ReplaceShape(shape, storage, startEventType.Item1);
							}

							continue;
						}
					}

					// For each rule type, the shape becomes a condition when any source connected
					// through that rule type has an item whose type is itself one of the rule
					// types. Several rule types can fire for one shape.
					foreach (String ruleType in ruleTypes)
					{
						IEnumerable<IShape> sourceShapes = shape.GetConnectedSourceShapes(ruleType);
						if (sourceShapes.Any(x => ruleTypes.Contains(x.Item.Type)))
						{
							IShapeType newShapeType = method.ShapeTypes[conditionType.Item1];
							if (shape.Item.GetShapes().One())
							{
								shape.Type = conditionType.Item1;
								shape.Brush = newShapeType.DefaultBrushes.First();
								shape.Pen = newShapeType.DefaultPens.First();
								shape.Size = newShapeType.DefaultSize;

								foreach (IAttributeDisplay display in shape.GetAttributeDisplays())
								{
									storage.Delete(display.PrimaryKey);
								}

								shape.Item.Type = conditionType.Item2;
							}
							else
							{
								ShapeUtility.ReplaceShape(shape, storage, conditionType.Item1);
							}
						}
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Removes this diagram from the version graph by changing the predecessor of the successors of this diagram.
		/// </summary>
		/// <remarks>
		/// This method does not change the imported versions of a semantic asset. A direct change of e.g. a semantic BPM does not affects the version network of the imported BOs. <br />
		/// No version manipulation will occur, even for diagrams not stored in version networks. <br />
		/// Use this method to simulate the deletion of this diagram being a node of a directed graph.
		/// </remarks>
		public static void RemoveFromVersionGraph(this IDiagram diagram, IStorage storage)
		{
			if (diagram == null)
			{
				throw new ParameterException("diagram", "RemoveFromVersionGraph");
			}

			if (storage == null)
			{
				throw new ParameterException("storage", "RemoveFromVersionGraph");
			}

			//Take a copy since we want to update the predecessors of each successor!
			//The successors will change during the iteration as well!
			List<IDiagram> lstSuccessors = new List<IDiagram>(diagram.GetVersionSucccessors());

			//Special Case: If this diagram has successors we need to dereference one successor first!
			//Because there can be only one successor without predecessor!
			if (lstSuccessors.Count > 0)
			{
				// The successors are reattached to the removed diagram's predecessor when it has
				// one. Example: A→D→{S1,S2} gives A→S1 and A→S2.
				IDiagram newPredecessor = diagram.GetVersionPredecessor();
				if (newPredecessor == null)
				{
					// Without a predecessor the first successor becomes the new root and the
					// others point to it. Example: D→{S1,S2} gives S1→S2.
					newPredecessor = lstSuccessors.First();
					lstSuccessors.Remove(newPredecessor);
				}

				foreach (IDiagram successor in lstSuccessors)
				{
					successor.SetVersionPredecessor(storage, newPredecessor);
				}
			}

			//Remove the predecessor of this diagram!
			diagram.SetVersionPredecessor(storage, null);
		}

		/// <summary>
		/// Same as the two-argument overload without dehyphenation.
		/// </summary>
		public static String RemoveLineBreaks(String text)
		{
			return RemoveLineBreaks(text, false);
		}

		public static String RemoveLineBreaks(String text, Boolean dehyphenize)
		{
			if (text == null)
			{
				// Null input stays null instead of becoming an empty string.
				return null;
			}

			var replaceRemoveLineBreaksRegex = new ReplaceRemoveLineBreaksRegex();
			if (dehyphenize)
			{
				// In dehyphenize mode, each regex match is replaced by its first capture group
				// before the line breaks are handled.
				text = replaceRemoveLineBreaksRegex.Replace(text, "$1");
			}

			// A hyphen or space before a break absorbs it, so "co-\r\nop" becomes "co-op" and "a
			// \nb" becomes "a b". Remaining breaks turn into one space each. "\r\n" is replaced
			// before "\r" so that a CRLF yields one space, not two.
			return text
				//Remove possible line breaks first (to avoid '-' + '\r\n' results
				.Replace("-\r\n", "-")
				.Replace("-\r", "-")
				.Replace("-\n", "-")
				.Replace(" \r\n", " ")
				.Replace(" \r", " ")
				.Replace(" \n", " ")
				//Remove the line breaks now
				.Replace("\r\n", " ")
				.Replace("\r", " ")
				.Replace("\n", " ");
		}

		public static Boolean Save(this IStorage storage)
		{
			// Returns false for a null storage or one that needs no explicit saving. The cast runs
			// only after NeedsExplicitSaving has confirmed that the real storage implements
			// IStorageSaving.
			return storage != null && storage.NeedsExplicitSaving() && ((IStorageSaving)storage.GetRealStorage()).SaveStorage();
		}

		public static void SerializeToXml(this IEnumerable<IEntity> entities, Stream stream)
		{
			if (entities == null || stream == null)
				return;

			// A null collection or stream writes nothing and raises no error.
			var entityList = Evvitor.Base.Framework.Serialization.BasicXml.DataUtility.CreateInstance(entities, null, null, true, null);
			entityList.Serialize(stream);
		}

		public static void SerializeToXml(this IEntity entity, Stream stream)
		{
			if (entity == null || stream == null)
				return;

			// YieldThis wraps the single entity so it shares the collection serialization path.
			var entityList = Evvitor.Base.Framework.Serialization.BasicXml.DataUtility.CreateInstance(entity.YieldThis(), null, null, true, null);
			entityList.Serialize(stream);
		}

		public static IEnumerable<IStorable> SetAttributeValue(this IEntity entity, String type, CultureInfo culture, Object value, HashSet<IEntity> changedEntities = null)
		{
			if (entity == null)
			{
				throw new ParameterException("entity", "SetAttributeValue");
			}

			var storage = entity.Storage;
			// The change is first computed as storables, which may include changedEntities. They
			// are then stored together with their dependencies and returned to the caller.
			var storables = entity.SetTransientAttributeValue(type, culture, value, changedEntities);
			storage.StoreWithDependencies(storables);

			return storables;
		}

		public static void SetAttributeValue(this IEntity entity, String type, Func<CultureInfo, Object> valueProvider)
		{
			if (entity == null)
			{
				throw new ParameterException("entity", "SetAttributeValue");
			}

			var storage = entity.Storage;
			if (storage == null)
			{
				throw new ParameterException("storage", "SetAttributeValue");
			}

			// A null provider clears the attribute. The (Object) cast selects the value overload
			// instead of this delegate overload.
			if (valueProvider == null)
			{
				entity.SetAttributeValue(type, (Object)null);
				return;
			}

			storage.StoreWithDependencies(entity.SetTransientAttributeValue(type, valueProvider));
		}

		[Obsolete("Use SetAttributeValue(IEntity, string, object) instead.")]
		public static void SetAttributeValue(this IEntity entity, IStorage storage, String type, Object value)
		{
			//Check arguments
			if (entity == null)
				throw new ParameterException("entity", "SetAttributeValue");

			if (storage == null)
				throw new ParameterException("storage", "SetAttributeValue");

			//Is this a system/CMDB attribute type which is invariant?
			if (type.StartsWith("application/x-attribute."))
			{
				entity.SetSystemAttributeValue(type, value, CultureInfo.InvariantCulture);
				return;
			}

			entity.SetAttributeValue(type, null, value, null);
		}

		public static IEnumerable<IStorable> SetAttributeValue(this IEntity entity, String type, Object value = null)
		{
			if (entity == null)
			{
				throw new ParameterException("entity", "SetAttributeValue");
			}

			// Same routing as the obsolete overload, but the storables are returned instead of
			// discarded.
			if (type.StartsWith("application/x-attribute."))
			{
				return entity.SetSystemAttributeValue(type, value, CultureInfo.InvariantCulture);
			}

			return entity.SetAttributeValue(type, null, value, null);
		}

		public static void SetAttributeValues(this IEntity entity, String type, CultureInfo culture, Object value, params IEntity[] secondaryEntities)
		{
			// The cast to IEnumerable makes the call bind to the sequence overload; an uncast
			// array argument would select this same method again.
			entity.SetAttributeValues(type, culture, value, secondaryEntities as IEnumerable<IEntity>);
		}

		public static void SetAttributeValues(this IEntity entity, String type, CultureInfo culture, Object value, IEnumerable<IEntity> secondaryEntities)
		{
			// The primary entity is written first, then each secondary entity with the same type,
			// culture and value.
			entity.SetAttributeValue(type, culture, value);

			foreach (IEntity secondaryEntity in secondaryEntities.CheckNull())
			{
				secondaryEntity.SetAttributeValue(type, culture, value);
			}
		}

		public static void SetAttributeValueWithLinkedEntities(this IEntity entity, IStorage storage, String type, Object value)
		{
			SetAttributeValueWithLinkedEntities(entity, storage, type, null, value);
		}

		public static void SetAttributeValueWithLinkedEntities(this IEntity entity, IStorage storage, String type, CultureInfo culture, Object value)
		{
			// Each target is written only where the attribute is possible, so an impossible type
			// is skipped without an error.
			if (entity.IsAttributePossible(type))
			{
				entity.SetAttributeValue(type, culture, value);
			}

			//Item?
			if (entity is IItem)
			{
				// An item passes the value on to every diagram linked to it.
				foreach (IDiagram d in (entity as IItem).GetLinkedDiagrams())
				{
					if (d.IsAttributePossible(type))
					{
						d.SetAttributeValue(type, culture, value);
					}
				}
			}

			//Diagram?
			if (entity is IDiagram diagram)
			{
				// A diagram passes the value on to its linked object item, when it has one.
				IItem l = diagram.GetLinkedObjectItem();
				if (l != null && l.IsAttributePossible(type))
				{
					l.SetAttributeValue(type, culture, value);
				}
			}
		}

		[Obsolete("Use SetCustomType(this IDiagram diagram, IStorage storage, String newCustomType)!")]
		public static void SetCustomType(this IDiagram diagram, String newCustomType)
		{
			diagram.SetCustomType(diagram.Storage, newCustomType);
		}

		public static void SetCustomType(this IDiagram diagram, IStorage storage, String newCustomType)
		{
			// The custom type is stored as an invariant system attribute under a fixed attribute
			// key for diagrams.
			diagram.SetAttributeValue("application/x-attribute.aml.type-guid", CultureInfo.InvariantCulture, newCustomType);
		}

		[Obsolete("Use SetCustomType(this ILane lane, IStorage storage, String newCustomType)!")]
		public static void SetCustomType(this ILane lane, String newCustomType)
		{
			lane.SetCustomType(lane.Storage, newCustomType);
		}

		public static void SetCustomType(this ILane lane, IStorage storage, String newCustomType)
		{
			// Lanes use their own fixed attribute key for the custom type.
			lane.SetAttributeValue("application/x-attribute.lane-custom-type", CultureInfo.InvariantCulture, newCustomType);
		}

		[Obsolete("Use SetCustomType(this IItem item, IStorage storage, String newCustomType)!")]
		public static void SetCustomType(this IItem item, String newCustomType)
		{
			item.SetCustomType(item.Storage, newCustomType);
		}

		public static void SetCustomType(this IItem item, IStorage storage, String newCustomType)
		{
			// Items use their own fixed attribute key for the custom type.
			item.SetAttributeValue("application/x-attribute.item-custom-type", CultureInfo.InvariantCulture, newCustomType);
		}

		/// <summary>
		/// Only builds the storables for the base symbol and custom symbol attributes. Nothing is
		/// stored, so the caller must store the returned list.
		/// </summary>
		public static IEnumerable<IStorable> SetDefaultShapeType(this IItem item, IStorage storage, String baseType, String customType)
		{
			var result = new List<IStorable>();

			result.AddRange(item.SetTransientAttributeValue("application/x-attribute.aml.symbol-num", CultureInfo.InvariantCulture, baseType, null));
			result.AddRange(item.SetTransientAttributeValue("application/x-attribute.aml.symbol-guid", CultureInfo.InvariantCulture, customType, null));

			return result;
		}

		public static void SetInitialNamingAttributeValue(this IEntity entity, Func<CultureInfo, String> valueProvider, params IEntity[] secondaryEntities)
		{
			// All four overloads funnel into the overload taking secondary entities and a context,
			// which is null when none is given.
			entity.SetInitialNamingAttributeValue(valueProvider, secondaryEntities, null);
		}

		public static void SetInitialNamingAttributeValue(this IEntity entity, Func<CultureInfo, String> valueProvider, IContext context, params IEntity[] secondaryEntities)
		{
			entity.SetInitialNamingAttributeValue(valueProvider, secondaryEntities, context);
		}

		public static void SetInitialNamingAttributeValue(this IEntity entity, String value, params IEntity[] secondaryEntities)
		{
			entity.SetInitialNamingAttributeValue(value, secondaryEntities, null);
		}

		public static void SetInitialNamingAttributeValue(this IEntity entity, String value, IContext context, params IEntity[] secondaryEntities)
		{
			entity.SetInitialNamingAttributeValue(value, secondaryEntities, context);
		}

		/// <summary>
		/// The origin keys that a relation attribute of the entity holds (see <see cref="RelatedEntitiesContext"/>).
		/// </summary>
		public static String GetOriginKey(this IEntity entity, String relationAttribute, CultureInfo culture = null) => RelatedEntitiesContext.GetOriginKey(entity, relationAttribute, culture);

		/// <summary>
		/// This and the neighbouring one-line members only forward to RelatedEntitiesContext,
		/// passing their arguments through unchanged.
		/// </summary>
		public static void AddOriginKey(this IEntity entity, String relationAttribute, String originKey, CultureInfo culture = null) => RelatedEntitiesContext.AddOriginKey(entity, relationAttribute, originKey, culture);

		public static IEnumerable<String> GetOriginKeys(this IEntity entity, String relationAttribute, CultureInfo culture = null) => RelatedEntitiesContext.GetOriginKeys(entity, relationAttribute, culture);

		public static IEnumerable<String> GetOriginKeys(this String ids) => RelatedEntitiesContext.GetOriginKeys(ids);

		public static void SetOriginKeys(this IEntity entity, String relationAttribute, params String[] originKeys) => RelatedEntitiesContext.SetOriginKeys(entity, relationAttribute, originKeys);

		public static void SetOriginKeys(this IEntity entity, String relationAttribute, CultureInfo culture, params String[] originKeys) => RelatedEntitiesContext.SetOriginKeys(entity, relationAttribute, culture, originKeys);

		public static void SetOriginKeys(this IEntity entity, String relationAttribute, IEnumerable<String> originKeys, CultureInfo culture = null) => RelatedEntitiesContext.SetOriginKeys(entity, relationAttribute, originKeys, culture);
	}
}
