using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http.Formatting;
using HtmlAgilityPack;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Services.Customizations;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;
using SystemValueGenerator = Evvitor.Base.Framework.Method.SystemValueGenerator;

// ReSharper disable ArgumentsStyleLiteral
// ReSharper disable PossibleMultipleEnumeration
// ReSharper disable PossibleUnintendedReferenceComparison
namespace Evvitor
{
	/// <summary>
	/// Stateless extension methods; everything a copy needs travels in the parameters and the
	/// StorageCopyOptions object, which some methods also update (CommitOnEachStep,
	/// OriginKeyMapping).
	/// </summary>
	public static class StorageCopyUtility
	{
		/// <summary>
		/// Copies an association diagram with its lanes and shapes and returns the new diagram, or
		/// returns null without copying when the diagram is not an association diagram. When
		/// centerShapeItemReplacement is given, every shape whose item has the primary key of Item1
		/// gets Item2 as its item instead of a copy, and the new diagram is tied to Item2 through
		/// its origin-key attribute and a linked-item entry.
		/// </summary>
		public static IDiagram CopyAssociationDiagram(
			this IStorage source,
			IStorage target,
			IDiagram diagramToCopy,
			IEventLog eventLog,
			Tuple<IItem, IItem> centerShapeItemReplacement = null,
			bool isChildReadonlyCollectionOnAssignment = false,
			bool isChildReadonlyOnAssignment = false,
			ReadOnlyCollectionContext readOnlyCollectionContext = ReadOnlyCollectionContext.None,
			ReadOnlyContext readOnlyContext = ReadOnlyContext.None)
		{
			if (source == null) throw new ParameterException("source", "CopyAssociationDiagram");
			if (target == null) throw new ParameterException("target", "CopyAssociationDiagram");
			if (diagramToCopy == null) throw new ParameterException("diagramToCopy", "CopyAssociationDiagram");
			if (!diagramToCopy.IsAssociationDiagram()) return null;

			// All steps share one scope on the target, so an exception before Commit leaves none
			// of the new diagram, shapes or links committed.
			using (var ts = new TransactionScope(target))
			{
				// The read-only flags travel in the options because CopyToWithoutShapes writes
				// them as attributes on the new diagram; the shapes below are copied with default
				// options instead.
				var newDiagram = source.CopyToWithoutShapes(target, diagramToCopy,
					new StorageCopyOptions
					{
						IsChildReadOnlyCollectionOnAssignment = isChildReadonlyCollectionOnAssignment,
						IsChildReadOnlyOnAssignment = isChildReadonlyOnAssignment,
						ReadOnlyCollectionContext = readOnlyCollectionContext,
						ReadOnlyContext = readOnlyContext,
						EventLog = eventLog
					});

				// Shapes are keyed by origin key, so every shape must already have a distinct,
				// non-null origin key; ToDictionary throws on a null or repeated key.
				var shapes = diagramToCopy.GetShapes().ToDictionary(s => s.OriginKey, s => s);
				// Both maps go from source origin keys to the new target objects and are filled in
				// the first pass, then read in the second pass to re-create links.
				var copyShapes = new Dictionary<string, IShape>();
				var copyItems = new Dictionary<string, IItem>();

				foreach (var shape in shapes.Values)
				{
					// When no replacement is given, the key is compared with null and the shape's
					// item is handled by the shape copy as usual.
					var replacementItem = shape.Item.PrimaryKey.Equals(centerShapeItemReplacement?.Item1.PrimaryKey)
						? centerShapeItemReplacement.Item2 : null;
					// No options are passed here, so origin keys are not mapped and the shape
					// overload decides whether the shape's item is reused or copied.
					var newShape = source.CopyTo(target, shape, replacementItem, newDiagram);

					// If several shapes show the same item, each later shape overwrites the entry,
					// so links below use the item of the last such shape.
					copyItems[shape.Item.OriginKey] = newShape.Item;
					copyShapes[shape.OriginKey] = newShape;
				}

				// Links are wired in a second pass because a shape's source or target shape may
				// come later in the dictionary; every linked shape must belong to this diagram,
				// otherwise the copyShapes lookup throws KeyNotFoundException.
				foreach (var shape in shapes.Values)
				{
					foreach (var sourceShape in shape.GetSourceShapes())
						copyShapes[shape.OriginKey].AddSourceShape(copyShapes[sourceShape.OriginKey]);
					foreach (var targetShape in shape.GetTargetShapes())
						copyShapes[shape.OriginKey].AddTargetShape(copyShapes[targetShape.OriginKey]);

					// Only connection items carry item-level source and target links that are
					// re-created here; a link is added only when both of its ends were copied in
					// this diagram.
					if (shape.Item.Kind != ItemKind.CXN) continue;

					foreach (var sourceItem in shape.Item.GetSourceItems())
						if (copyItems.ContainsKey(shape.Item.OriginKey) && copyItems.ContainsKey(sourceItem.OriginKey))
							copyItems[shape.Item.OriginKey].AddSourceItem(copyItems[sourceItem.OriginKey]);
					foreach (var targetItem in shape.Item.GetTargetItems())
						if (copyItems.ContainsKey(shape.Item.OriginKey) && copyItems.ContainsKey(targetItem.OriginKey))
							copyItems[shape.Item.OriginKey].AddTargetItem(copyItems[targetItem.OriginKey]);
				}

				// The replacement item becomes the diagram's reference item: its origin key is
				// stored on the diagram and it is added as a linked item.
				if (centerShapeItemReplacement != null)
				{
					newDiagram.SetAttributeValue("application/x-attribute.originkey",
						centerShapeItemReplacement.Item2.OriginKey);

					newDiagram.AddLinkedItem(centerShapeItemReplacement.Item2);
				}

				ts.Commit();

				return newDiagram;
			}
		}


		/// <summary>
		/// Stores the attribute values of source on target inside its own scope. created is true
		/// for a freshly created target, false for an existing one (which allows the merge against
		/// OriginalStorage), and null to skip creating the target's attributes.
		/// </summary>
		public static void CopyAttributes<TEntity>(this IStorage sourceStorage, IStorage targetStorage, TEntity source,
			TEntity target, bool? created, StorageCopyOptions options = null)
			where TEntity : class, IEntity
		{
			if (sourceStorage == null) throw new ParameterException("sourceStorage", "CopyAttributes");
			if (targetStorage == null) throw new ParameterException("targetStorage", "CopyAttributes");
			if (source == null) throw new ParameterException("source", "CopyAttributes");
			if (target == null) throw new ParameterException("target", "CopyAttributes");

			using (var ts = new TransactionScope(targetStorage))
			{
				var transientElements = sourceStorage.CopyAttributesTransient(targetStorage, source, target, created,
					options);

				// The transient elements returned below are not yet persisted; storing them with
				// dependencies is what makes the copy permanent.
				targetStorage.StoreWithDependencies(transientElements);

				ts.Commit();
			}
		}

		/// <summary>
		/// Builds the attribute values of target from source without storing them and returns the
		/// transient elements the caller must store. Attributes are sorted, filtered by the
		/// options, the write permission, the copy mode, the culture check and the optional
		/// three-way merge, then set on target.
		/// </summary>
		public static IEnumerable<IStorable> CopyAttributesTransient<TEntity>(this IStorage sourceStorage,
			IStorage targetStorage, TEntity source, TEntity target, bool? created,
			StorageCopyOptions options) where TEntity : class, IEntity
		{
			if (sourceStorage == null) throw new ParameterException("sourceStorage", "CopyAttributesTransient");
			if (targetStorage == null) throw new ParameterException("targetStorage", "CopyAttributesTransient");
			if (source == null) throw new ParameterException("source", "CopyAttributesTransient");
			if (target == null) throw new ParameterException("target", "CopyAttributesTransient");

			// The DisableCreateAttributes scope covers the whole method and is disposed on return
			// or on an exception.
			using (StorageUtility.DisableCreateAttributes(targetStorage, null, true, true))
			{
				// A null options object becomes StorageCopyOptions.Empty, so the rest of the
				// method can read options without null checks.
				if (options == null) options = StorageCopyOptions.Empty;

				var transientElements = new List<IStorable>();
				var targetApplicationStorage = targetStorage as ApplicationLayerStorage;
				// Only an application-layer target creates its attributes here; created says
				// whether the entity is new.
				if (created.HasValue && targetApplicationStorage != null)
					transientElements.AddRange(targetApplicationStorage.CreateAttributes(target, created.Value));

				// For a plain target with an application-layer source, both storage and entity are
				// unwrapped to the backing layer (an EntityProxy yields its origin entity), so
				// attributes are read at the same layer they are written to.
				if (targetApplicationStorage == null)
				{
					if (sourceStorage is ApplicationLayerStorage sourceApplicationStorage)
					{
						sourceStorage = sourceApplicationStorage.BackingStorage;
						source = (source as EntityProxy)?.OriginEntity as TEntity ?? source;
					}
				}

				TEntity originEntity = null;
				// The merge runs only for an existing target (created == false) when an original
				// storage is set; the source's counterpart there is found by key attributes or
				// untranslated origin key, and a missing counterpart throws
				// StorageCopyExceptionMissingOriginal.
				if (options.OriginalStorage != null && created.HasValue && created.Value == false)
				{
					originEntity = GetMatchingEntity(source, options.OriginalStorage, null);
					if (originEntity == null) throw new StorageCopyExceptionMissingOriginal(source);
				}

				var sourceMethod = (sourceStorage as ApplicationLayerStorage)?.Context?.Method;

				// The list is sorted with AttributeSortComparer, so application/ attributes are
				// written first, then ATC_ attributes, then the rest by release state and method
				// order.
				var attrs = source.GetAttributes().ToList();
				attrs.Sort(new AttributeSortComparer(sourceMethod,
					(sourceStorage as ApplicationLayerStorage)?.Context?.Behaviours));

				// Passed as the user for every transient value written below; it stays null when
				// the options carry no current user.
				var copyUser = options.CurrentUserEntity;

				// Declared outside the loops because the SystemValueGenerator checks further down
				// read the attribute type found by the lookups.
				AttributeTypeRef attTypeTo = null;
				// Clearing is skipped when source and target share a primary key, because it would
				// wipe the very values about to be copied; values are set to null rather than
				// deleted, and attributes whose value provider refuses writes keep their value.
				if (options.DeleteAttributesBeforeCopy && source.PrimaryKey != target.PrimaryKey)
				{
					foreach (var attr in target.GetAttributes().ToList())
					{
						if (targetApplicationStorage != null &&
						    targetApplicationStorage.Context.Method.TryFindEntityType(target.Type, out var entityTypeTo))
						{
							if (entityTypeTo.AttributeTypeRefs.TryGetValue(attr.Type, out attTypeTo))
							{
								if (attTypeTo?.ValueProviderDefinition?.GetInstance()
									    ?.CanWrite(targetApplicationStorage.Context, target, attr.Culture, attr.Type) ==
								    false) continue;
							}
						}

						target.SetAttributeValue(attr.Type, attr.Culture, null);
					}
				}

				foreach (var attr in attrs)
				{
					// The options' hook can veto single attributes; false skips this one.
					if (!options.OnBeforeCopyAttribute(attr)) continue;

					// A value provider that answers CanWrite with false for this target and
					// culture skips the attribute; a missing entity type, attribute type or
					// provider lets it through.
					if (targetApplicationStorage != null &&
					    targetApplicationStorage.Context.Method.TryFindEntityType(target.Type, out var entityType))
					{
						if (entityType.AttributeTypeRefs.TryGetValue(attr.Type, out attTypeTo))
						{
							if (attTypeTo?.ValueProviderDefinition?.GetInstance()
								    ?.CanWrite(targetApplicationStorage.Context, target, attr.Culture, attr.Type) ==
							    false) continue;
						}
					}

					var value = attr.Value;
					// Origin-key attribute values are references, so the string is translated
					// through the options' mapping to point at the target entity.
					if ("application/x-attribute.originkey".Equals(attr.Type) && value is string valueString)
					{
						value = options.GetTargetOriginKey(valueString);
					}

					try
					{
						// A null value is never written, so a null in the source does not clear
						// the target; only DeleteAttributesBeforeCopy above does that.
						if (value == null) continue;

						// The copy mode comes from the source entity type's attribute definition,
						// else from the registered storage or application attribute type
						// (FindSourceCopyMode), and DoCopy turns it into a decision based on
						// whether both storages are the same object.
						var sourceCopyMode =
							FindSourceCopyMode(sourceMethod?.FindEntityType(source), attr);

						var copyChoice = DoCopy(sourceStorage, targetStorage, sourceCopyMode, options);


						// For an application-layer target the test may change the culture through
						// validatedCulture; a failed test drops the value. A plain target keeps
						// the attribute's culture unchecked.
						var validatedCulture = attr.Culture;
						if (targetApplicationStorage != null &&
						    !targetApplicationStorage.TryTestAttributeTypeForEntity(target, attr.Type, attr.Culture,
							    true, out validatedCulture, false))
						{
							copyChoice = false;
						}

						// The merge applies only to values still to be copied on an existing
						// target; attributes whose system value generator runs on change bypass it
						// and are copied as they are.
						if (copyChoice && originEntity != null && options.OriginalStorage != null && created.HasValue &&
						    created.Value == false)
						{
							if ((attTypeTo?.ValueGenerator as SystemValueGenerator)?.OnChange != true)
							{
								targetStorage.TryGetAttributeDataType(attr.Type, out var attributeDataType);
								copyChoice = ConsiderOriginalForAttribute(source, originEntity, target,
									attributeDataType, attr.Type,
									validatedCulture, value, options);
							}
						}

						if (copyChoice)
						{
							var targetAttr = target.GetAttribute(attr.Type, validatedCulture);
							// For a newly created target, an attribute already present for this
							// type and culture is deleted from the target's storage before the new
							// value is set.
							if (created.HasValue && created.Value)
							{
								if (targetAttr != null) target.Storage.Delete(targetAttr.PrimaryKey);
							}

							// Reference-type values, strings included, go through a serializer
							// round trip, so the target gets its own instance rather than sharing
							// the source's object.
							if (value.GetType().IsClass)
								value = ExternalServices.Serializer.Deserialize(ExternalServices.Serializer.Serialize(value), value.GetType());

							transientElements.AddRange(target.SetTransientAttributeValue(attr.Type, validatedCulture,
								value,
								null, copyUser));

							// With a failure callback, the value is read back after setting; any
							// difference from the copied value under the attribute's data type is
							// reported with source, target, type, culture and value.
							if (options.AttributeCopyFailureCallback != null)
							{
								if ((attTypeTo?.ValueGenerator as SystemValueGenerator)?.OnChange != true)
								{
									targetStorage.TryGetAttributeDataType(attr.Type, out var attributeDataType);
									var targetAttribute = target.GetAttribute(attr.Type, validatedCulture);
									if (!StorageUtility.ValueEquals(attributeDataType, targetAttribute?.Value, value))
									{
										options.AttributeCopyFailureCallback(source, target, attr.Type,
											validatedCulture,
											value);
									}
								}
							}
						}
					}
					catch (ApplicationLayerStorage.MissingMethodEntityAttributeException e)
					{
						options.EventLog.LogException(e, 0, $"On writing attributes for {target.Type} the following error has occurred", TraceEventType.Warning, true);
					}
					catch (ApplicationLayerStorage.MissingMethodEntryException<IAttributeType> e)
					{
						options.EventLog.LogException(e, 0, $"On writing attributes for {target.Type} the following error has occurred", TraceEventType.Warning, true);
					}
					catch (ApplicationLayerStorage.MethodValidationException e)
					{
						options.EventLog.LogException(e, 0, $"On writing attributes for {target.Type} the following error has occurred", TraceEventType.Warning, true);
					}
				}

				// For a new version, the creation id is set to the source's origin key only if the
				// target has none yet, so an id copied or set earlier is kept.
				if (options.CopyNewVersion)
				{
					if (string.IsNullOrWhiteSpace(
						target.GetAttributeValue<string>("application/x-attribute.creation-id")))
						target.SetSystemAttributeValue("application/x-attribute.creation-id", source.OriginKey,
							CultureInfo.InvariantCulture);
				}

				return transientElements;
			}
		}

		/// <summary>
		/// Gives targetEntity its origin app and key. Within one storage the copy gets a new origin
		/// key under the app name "Evvitor", since the source keeps its own. Across storages the
		/// app is kept and the key is translated through the mapping, which is what
		/// GetMatchingEntity later uses to find the copy again.
		/// </summary>
		public static void CopyOriginKey<TEntity>(this IStorage source, IStorage target,
			TEntity sourceEntity, TEntity targetEntity, StorageCopyOptions options)
			where TEntity : class, IEntity
		{
			if (options == null) options = StorageCopyOptions.Empty;

			using (var ts = new TransactionScope(target))
			{
				if (ReferenceEquals(source, target))
				{
					targetEntity.OriginApp = "Evvitor";
					StorageUtility.NewOriginKey(targetEntity);
				}
				else
				{
					targetEntity.OriginApp = sourceEntity.OriginApp;
					targetEntity.OriginKey = options.GetTargetOriginKey(sourceEntity.OriginKey);
				}

				ts.Commit();
			}
		}

		/// <summary>
		/// Copies a whole storage: first stored objects and customization items, then entities kind
		/// by kind, then optionally the source's Update converter. Whether the target was empty
		/// decides two things: entities are created without matching, and conversions run inside
		/// the main transaction.
		/// </summary>
		public static void CopyTo(this IStorage source, IStorage target, StorageCopyOptions options = null)
		{
			if (options == null) options = StorageCopyOptions.Empty;
			if (source == null) throw new ParameterException("source", "CopyTo");
			if (target == null) throw new ParameterException("target", "CopyTo");

			// Read before anything is copied; it is passed as forceCreateNewEntity to every
			// per-kind copy, so an empty target never matches existing entities.
			var wasTargetEmpty = target.IsEmpty;
			var entities = new List<IItem>();

			using (var ts = new TransactionScope(target))
			{
				if (options.IncludeObjects)
				{
					var objects = source.GetAllObjects().Where(o => options.ObjectsFilter == null || options.ObjectsFilter(o.Key));

					options.EventLog?.LogInformation(0, "{Class}: Copy {objectCount} objects", nameof(StorageCopyUtility), objects.Count());

					foreach (var obj in objects.Select(kvp => kvp.Value))
					{
						// The "Update" converter and the DoneUpdateIds record are skipped here;
						// ApplyConversions maintains them on the target.
						if (typeof(Converter).Equals(obj.Type)
						    && "Update".Equals(obj.Key, StringComparison.InvariantCultureIgnoreCase)) continue;
						if (typeof(DoneUpdateIds).Equals(obj.Type)) continue;

						var obj2 = obj.Object;
						// A configured alternative template filename replaces the template
						// object's Filename before it is copied.
						if (obj2 is EvvitorConfigurationTemplate && options.AltTemplateFilename != null)
						{
							((EvvitorConfigurationTemplate) obj2).Filename =
								options.AltTemplateFilename;
						}

						// The serializer round trip gives the target its own object instance of
						// the same runtime type.
						var json = ExternalServices.Serializer.Serialize(obj2);
						obj2 = ExternalServices.Serializer.Deserialize(json, obj2.GetType());

						target.SetObject(obj.Type, obj.Key, obj2);
					}

					// Customization items are entities of the types registered by the
					// IConfigCustomization services. The entity hook may replace or drop them, and
					// dropped (null) ones fall out through OfType. The list is later passed as the
					// exclusion list for the items phase, so these items are not copied twice.
					entities = source
						.FindEntities<IItem>(null, ServiceLocator.Current.GetAllServices<IConfigCustomization>()
							.Select(i => i.ConfigurationEntityType))
						.Select(e => options.OnBeforeCopyEntity(e)).OfType<IItem>().EnsureOriginKey().ToList();

					options.EventLog?.LogInformation(0, "{Class}: Copy {customizationItemsCount} customization items", nameof(StorageCopyUtility), entities.Count);

					source.CopyTo(entities, target,
						(x, e) =>
						{
							var result = x.CreateTransientItem(e.Kind);
							result.Type = e.Type;

							return result;
						}, options, wasTargetEmpty);

					// After the configuration is in place, the target is either wrapped in an
					// application layer (which also replaces the local target for the rest of the
					// copy) or, if it already is one, its context is recompiled so the entity copy
					// validates against the new configuration.
					if ((options?.EnforceTargetApplicationLayerStorage ?? false) &&
					    !(target is ApplicationLayerStorage))
					{
						target = target.EnableApplicationLayerStorage(new FixedContext(target, null, true));
					}
					else if (target is ApplicationLayerStorage targetAls)
					{
						targetAls.Context.Compile();
					}
				}

				// create structure
				using (StorageUtility.DisableCreateAttributes(target, null, true, false))
				{
					// All lists are collected before any copying starts, so each later kind can
					// look up earlier kinds in the target by translated origin key.
					if (options.IncludeEntities)
					{
						var folders = source.GetToCopyEntitiesOfType<IFolder>(options);
						var fontStyles = source.GetToCopyEntitiesOfType<IFontStyle>(options);
						var items = source.GetToCopyEntitiesOfType(options, entities);
						var allDiagrams = source.GetToCopyEntitiesOfType<IDiagram>(options);
						// Association, release-cycle, favorite and subscription link-group
						// diagrams are split off and copied before the remaining diagrams.
						var layoutDiagrams = allDiagrams.Where(d =>
							d.IsAssociationDiagram() || d.IsReleaseCycleDiagram() ||
							PermaLinkUtility.IsFavoriteLinkGroup(d) ||
							PermaLinkUtility.IsSubscriptionLinkGroup(d)).ToList();
						var diagrams = allDiagrams.Except(layoutDiagrams).ToList();
						var shapes = source.GetToCopyEntitiesOfType<IShape>(options);
						var lanes = source.GetToCopyEntitiesOfType<ILane>(options);
						var users = source.GetToCopyEntitiesOfType<IUser>(options);
						var userGroups = source.GetToCopyEntitiesOfType<IUserGroup>(options);
						var files = source.GetToCopyEntitiesOfType<IFile>(options);

						// The union is used only for the logged count and for the primary keys
						// passed to the hierarchy import.
						var copyEntitites = new HashSet<IEntity>(
							folders.Cast<IEntity>()
								.Union(fontStyles)
								.Union(items)
								.Union(allDiagrams)
								.Union(shapes)
								.Union(lanes)
								.Union(users)
								.Union(userGroups)
								.Union(files));
						options.EventLog?.LogInformation(0, "{Class}: Copy {EntityCount} entities", nameof(StorageCopyUtility), copyEntitites.Count);

						// copy
						source.CopyTo(folders, target, (x, e) => x.CreateTransientFolder(), options, wasTargetEmpty);

						foreach (var folder in folders)
						{
							if (folder.Parent == null) continue;
							var folderParent = target.LoadByOriginKey<IFolder>(options.GetTargetOriginKey(folder.Parent.OriginKey));
							if (folderParent == null) continue;
							target.LoadByOriginKey<IFolder>(options.GetTargetOriginKey(folder.OriginKey)).Parent =
							         folderParent;
					   }

						// Each culture's font is rebuilt field by field into a new FontInfo, so
						// the target never shares the source's font objects; the generic CopyTo
						// later sets the same origin app and key again.
						source.CopyTo(fontStyles, target, (x, e) =>
						{
							var result = x.CreateTransientFontStyle();
							foreach (var culture in e.GetCultures())
							{
								var logFontSource = e.GetCultureFont(culture);
								var logFontDest = new FontInfo();
								logFontDest.LogFont.Height = logFontSource.LogFont.Height;
								logFontDest.LogFont.Width = logFontSource.LogFont.Width;
								logFontDest.LogFont.Escapement = logFontSource.LogFont.Escapement;
								logFontDest.LogFont.Orientation = logFontSource.LogFont.Orientation;
								logFontDest.LogFont.Weight = logFontSource.LogFont.Weight;
								logFontDest.LogFont.Italic = logFontSource.LogFont.Italic;
								logFontDest.LogFont.Underline = logFontSource.LogFont.Underline;
								logFontDest.LogFont.StrikeOut = logFontSource.LogFont.StrikeOut;
								logFontDest.LogFont.CharSet = logFontSource.LogFont.CharSet;
								logFontDest.LogFont.OutPrecision = logFontSource.LogFont.OutPrecision;
								logFontDest.LogFont.ClipPrecision = logFontSource.LogFont.ClipPrecision;
								logFontDest.LogFont.Quality = logFontSource.LogFont.Quality;
								logFontDest.LogFont.PitchAndFamily = logFontSource.LogFont.PitchAndFamily;
								logFontDest.LogFont.FaceName = logFontSource.LogFont.FaceName;
								logFontDest.Color = logFontSource.Color;

								result.SetCultureFont(culture, logFontDest);
							}

							result.OriginApp = e.OriginApp;
							result.OriginKey = options.GetTargetOriginKey(e.OriginKey);

							return result;
						}, options, wasTargetEmpty);

						// Items are created with the source kind and type; links between them are
						// re-created in the loop below once all items exist.
						source.CopyTo(items, target, (x, e) =>
						{
							var result = x.CreateTransientItem(e.Kind);
							result.Type = e.Type;

							return result;
						}, options, wasTargetEmpty);

						// Only outgoing target links are re-created, and only when both items are
						// found in the target under their translated keys.
						foreach (var item in items)
						{
							var itemT1 = target.LoadByOriginKey<IItem>(options.GetTargetOriginKey(item.OriginKey));
							if (itemT1 == null) continue;

							foreach (var itemT2 in item.GetTargetItems())
							{
								var itemT3 = target.LoadByOriginKey<IItem>(options.GetTargetOriginKey(itemT2.OriginKey));
								if (itemT3 == null) continue;

								itemT1.AddTargetItem(itemT3);
							}
						}

						// Parent folders and linked items are resolved in the target by translated
						// origin key; a parent not found there is set to null and a missing linked
						// item is skipped.
						source.CopyTo(layoutDiagrams, target, (x, e) =>
						{
							var result = x.CreateTransientDiagram();
							result.Type = e.Type;

							if (e.Parent != null)
								result.Parent = target.LoadByOriginKey<IFolder>(options.GetTargetOriginKey(e.Parent.OriginKey));

							foreach (var linkedItem in e.GetLinkedItems())
							{
								var tlinkedItem = target.LoadByOriginKey<IItem>(options.GetTargetOriginKey(linkedItem.OriginKey));
								if (tlinkedItem == null) continue;
								result.AddLinkedItem(tlinkedItem);
							}

							return result;
						},
							options, wasTargetEmpty);

						// Same construction as for layout diagrams, run afterwards for the
						// remaining diagrams.
						source.CopyTo(diagrams, target, (x, e) =>
						{
							var result = x.CreateTransientDiagram();
							result.Type = e.Type;

							if (e.Parent != null)
								result.Parent = target.LoadByOriginKey<IFolder>(options.GetTargetOriginKey(e.Parent.OriginKey));

							foreach (var linkedItem in e.GetLinkedItems())
							{
								var tlinkedItem = target.LoadByOriginKey<IItem>(options.GetTargetOriginKey(linkedItem.OriginKey));
								if (tlinkedItem == null) continue;
								result.AddLinkedItem(tlinkedItem);
							}

							return result;
						},
							options, wasTargetEmpty);

						// With a validating method that knows the shape type, the shape's look
						// comes from the method's definition; otherwise geometry, styling and
						// attribute displays are copied from the source shape.
						source.CopyTo(shapes, target, (x, e) =>
						{
							var result = x.CreateTransientShape();
							result.Type = e.Type;

							// x is the target storage handed over by the generic CopyTo; the
							// method exists only when that target is an application-layer storage.
							var method = (x as ApplicationLayerStorage)?.Context.Method;

							if (method != null && method.ForceValidation &&
							    method.ShapeTypes.TryGetValue(e.Type, out var shapeType))
							{
								method.SetShapeFromShapeType(result, shapeType);

							}
							else
							{
								result.Brush = e.Brush;
								result.HasShadow = e.HasShadow;
								result.IsActive = e.IsActive;
								result.IsVisible = e.IsVisible;
								result.Pen = e.Pen;
								result.Points = e.Points;
								result.Position = e.Position;
								result.Size = e.Size;
								result.SourceArrow = e.SourceArrow;
								result.TargetArrow = e.TargetArrow;

								foreach (var attr in e.GetAttributeDisplays())
								{
									var tattr = x.CreateTransientAttributeDisplay(result, attr.Type);

									tattr.Alignment = attr.Alignment;
									tattr.DisplayFlags = attr.DisplayFlags;
									var attrFontStyle = attr.FontStyle;
									// A display's font style is looked up in the target by
									// translated origin key; when none is found (or the source
									// style has no origin key), a new font style is built from the
									// source one and stored at once.
									if (attrFontStyle != null)
									{
										IFontStyle tfontStyle = null;
										if (attrFontStyle.OriginKey != null)
											tfontStyle = target.GetPrimaryKeyByOriginKey(
												options.GetTargetOriginKey(attrFontStyle.OriginKey))?.Load() as
													IFontStyle;

										if (tfontStyle == null)
										{
											tfontStyle = x.CreateTransientFontStyle();

											foreach (var tattrFunctionAttr in attrFontStyle
												.GetAttributes()
												.Select(tattrFunctionAttr => tattrFunctionAttr))
											{
												tfontStyle.SetAttributeValue(tattrFunctionAttr.Type,
													tattrFunctionAttr.Value);
											}

											foreach (var culture in attrFontStyle.GetCultures())
											{
												var logFontSource = attrFontStyle.GetCultureFont(culture);
												var logFontDest = new FontInfo();
												logFontDest.LogFont.Height = logFontSource.LogFont.Height;
												logFontDest.LogFont.Width = logFontSource.LogFont.Width;
												logFontDest.LogFont.Escapement = logFontSource.LogFont.Escapement;
												logFontDest.LogFont.Orientation =
													logFontSource.LogFont.Orientation;
												logFontDest.LogFont.Weight = logFontSource.LogFont.Weight;
												logFontDest.LogFont.Italic = logFontSource.LogFont.Italic;
												logFontDest.LogFont.Underline = logFontSource.LogFont.Underline;
												logFontDest.LogFont.StrikeOut = logFontSource.LogFont.StrikeOut;
												logFontDest.LogFont.CharSet = logFontSource.LogFont.CharSet;
												logFontDest.LogFont.OutPrecision =
													logFontSource.LogFont.OutPrecision;
												logFontDest.LogFont.ClipPrecision =
													logFontSource.LogFont.ClipPrecision;
												logFontDest.LogFont.Quality = logFontSource.LogFont.Quality;
												logFontDest.LogFont.PitchAndFamily =
													logFontSource.LogFont.PitchAndFamily;
												logFontDest.LogFont.FaceName = logFontSource.LogFont.FaceName;
												logFontDest.Color = logFontSource.Color;

												tfontStyle.SetCultureFont(culture, logFontDest);
											}

											tfontStyle.OriginApp = attrFontStyle.OriginApp;
											tfontStyle.OriginKey = options.GetTargetOriginKey(attrFontStyle.OriginKey);
											x.StoreWithDependencies(tfontStyle);
										}

										tattr.FontStyle = tfontStyle;

									}
									tattr.Offset = attr.Offset;
									tattr.OrderNum = attr.OrderNum;
									tattr.Port = attr.Port;

									// Rotation and size are copied only when both displays
									// implement IAttributeDisplay2.
									if (tattr is IAttributeDisplay2 && attr is IAttributeDisplay2)
									{
										var sourceDisp2 = (IAttributeDisplay2)attr;
										var targetDisp2 = (IAttributeDisplay2)tattr;
										targetDisp2.Rotation = sourceDisp2.Rotation;
										targetDisp2.Size = sourceDisp2.Size;
									}

									x.StoreWithDependencies(tattr);
								}
							}
							return result;
						}, options, wasTargetEmpty);

						// Diagram and item are set in a separate pass once both kinds exist; a
						// source shape lacking either a diagram or an item has its target copy
						// deleted.
						foreach (var shape in shapes)
						{
							var shapeT1 = target.LoadByOriginKey<IShape>(options.GetTargetOriginKey(shape.OriginKey));
							if (shapeT1 == null) continue;

							if (shape.Diagram != null && shape.Item != null)
							{
								shapeT1.Diagram =
									target.LoadByOriginKey<IDiagram>(options.GetTargetOriginKey(shape.Diagram.OriginKey));

								shapeT1.Item = target.LoadByOriginKey<IItem>(options.GetTargetOriginKey(shape.Item.OriginKey));
							}
							else
							{
								target.Delete(shapeT1.PrimaryKey);
							}
						}

						// Shape-to-shape links are re-created only between copies that ended up on
						// the same target diagram.
						foreach (var shape in shapes)
						{
							var shapeT1 = target.LoadByOriginKey<IShape>(options.GetTargetOriginKey(shape.OriginKey));
							if (shapeT1 == null) continue;
							foreach (var shapeT2 in shape.GetTargetShapes())
							{
								var shapeT3 = target.LoadByOriginKey<IShape>(options.GetTargetOriginKey(shapeT2.OriginKey));
								if (shapeT3 == null) continue;
								if (!shapeT1.Diagram.Equals(shapeT3.Diagram)) continue;
								shapeT1.AddTargetShape(shapeT3);
							}
						}

						// Lanes copy their styling and geometry; the diagram is resolved in the
						// target by translated origin key.
						source.CopyTo(lanes, target, (x, e) =>
						{
							var result = x.CreateTransientLane();

							result.Type = e.Type;
							result.Brush = e.Brush;
							if (e.Diagram != null)
								result.Diagram = target.LoadByOriginKey<IDiagram>(options.GetTargetOriginKey(e.Diagram.OriginKey));
							result.Orientation = e.Orientation;
							result.Pen = e.Pen;
							result.Position = e.Position;
							result.Size = e.Size;

							return result;
						}, options, wasTargetEmpty);

						// Users are created with the source name; groups follow, so their members
						// can be resolved in the target.
						source.CopyTo(users, target, (x, e) =>
						{
							var result = x.CreateTransientUser(e.Name);
							result.Type = e.Type;
							return result;
						}, options, wasTargetEmpty);

						// Group members are resolved by translated origin key, and users not found
						// in the target are skipped.
						source.CopyTo(userGroups, target, (x, e) =>
						{
							var result = x.CreateTransientUserGroup();
							result.Type = e.Type;
							foreach (var user in e.GetUsers())
							{
								var targetUser = target.LoadByOriginKey<IUser>(options.GetTargetOriginKey(user.OriginKey));
								if (targetUser == null) continue;
								result.AddUser(targetUser);
							}

							return result;
						}, options, wasTargetEmpty);

						// The file content is read from the source with GetData and passed on
						// creation, together with the type, MIME type and extension.
						source.CopyTo(files, target, (x, e) =>
						{
							var result = x.CreateTransientFile(e.Name, e.GetData());
							result.Type = e.Type;
							result.MimeType = e.MimeType;
							result.Extension = e.Extension;

							return result;
						}, options, wasTargetEmpty);

						// When set, the date attribute is stamped with the local time on every
						// entity in the target, not only on the ones copied now.
						if (!string.IsNullOrWhiteSpace(options.CopyDateAttribute))
						{
							foreach (var entity in target.GetAllEntities())
							{
								entity.SetAttributeValue(options.CopyDateAttribute, DateTime.Now);
							}
						}

						// Hierarchy support is taken from the storage itself or, failing that,
						// from an application layer's backing storage; the import runs only when
						// both sides have it and is limited to the primary keys of the copied
						// source entities.
						var stSource = ReferenceEquals(source as IStorageHierarchySupport, null)
							? (source as ApplicationLayerStorage)?.BackingStorage as IStorageHierarchySupport
							: (source as IStorageHierarchySupport);
						var stTarget = ReferenceEquals(target as IStorageHierarchySupport, null)
							? (target as ApplicationLayerStorage)?.BackingStorage as IStorageHierarchySupport
							: (target as IStorageHierarchySupport);
						if (stSource != null && stTarget != null)
						{
							options.EventLog?.LogInformation(0, "{Class}: Start copying of hierarchy", nameof(StorageCopyUtility));
							stTarget.ImportHierarchy(stSource, LinqUtility.ToHashSet(copyEntitites.Select(x => x.PrimaryKey)));
							options.EventLog?.LogInformation(0, "{Class}: Finished copying of hierarchy",  nameof(StorageCopyUtility));
						}
					}

					// Conversions run inside this transaction when the target was empty or step
					// commits are off; CommitOnEachStep is then forced to false on the caller's
					// options object, because steps cannot commit inside the outer scope.
					if (options.ApplyConversions)
					{
						if (!options.CommitOnEachStep || wasTargetEmpty)
						{
							options.EventLog?.LogInformation(0, "{Class}: Start applying conversions", nameof(StorageCopyUtility));
							options.CommitOnEachStep = false; 
							ApplyConversions(source, target, options);
							options.EventLog?.LogInformation(0, "{Class}: Finished applying conversions",  nameof(StorageCopyUtility));
						}
					}
				}

				ts.Commit();
			}

			// For a non-empty target with step commits, the converter runs after the main commit
			// so each step can commit on its own.
			if (options.ApplyConversions && options.CommitOnEachStep && !wasTargetEmpty)
			{
				options.EventLog?.LogInformation(0, "{Class}: Start applying conversions", nameof(StorageCopyUtility));
				ApplyConversions(source, target, options);
				options.EventLog?.LogInformation(0, "{Class}: Finished applying conversions",  nameof(StorageCopyUtility));
			}
		}

		/// <summary>
		/// Convenience overload: copies with default options and entity matching enabled, inside
		/// its own scope.
		/// </summary>
		public static void CopyTo<TEntity>(
			this IStorage source,
			IEnumerable<TEntity> entities,
			IStorage target,
			Func<IStorage, TEntity, TEntity> createTransientMethod)
			where TEntity : class, IEntity
		{
			using (var ts = new TransactionScope(target))
			{
				CopyTo(source, entities, target, createTransientMethod, null);

				ts.Commit();
			}
		}

		/// <summary>
		/// Copies each entity into target: matches an existing target entity unless
		/// forceCreateNewEntity, otherwise creates one through createTransientMethod, then sets
		/// type and origin, copies attributes and stores the result. With a validating method,
		/// entity types unknown to the target's method are not copied and any matched target entity
		/// of such a type is deleted.
		/// </summary>
		public static void CopyTo<TEntity>(
			this IStorage source,
			IEnumerable<TEntity> entities,
			IStorage target,
			Func<IStorage, TEntity, TEntity> createTransientMethod,
			StorageCopyOptions options,
			bool forceCreateNewEntity = false)
			where TEntity : class, IEntity
		{
			if (options == null) options = StorageCopyOptions.Empty;
			if (entities == null) throw new ParameterException("entities", "CopyTo");
			if (target == null) throw new ParameterException("target", "CopyTo");
			if (createTransientMethod == null) throw new ParameterException("createTransientMethod", "CopyTo");

			var method = (target as ApplicationLayerStorage)?.Context.Method;

			using (var ts = new TransactionScope(target))
			{
				foreach (var entityS in entities)
				{
					// The translated origin key is computed once and written onto the target
					// entity below, whether it was matched or newly created.
					var copyKey = options.GetTargetOriginKey(entityS.EnsureOriginKey().OriginKey);
					TEntity entityT;
					bool isNew;
					if (!forceCreateNewEntity)
					{
						entityT = GetMatchingEntity(entityS, target, options);
					}
					else
					{
						entityT = null;
					}

					// An unknown source type removes any matched target entity and skips the
					// source entity entirely.
					if (method != null && method.ForceValidation && method.FindEntityType(entityS.Type) == null)
					{
						if (entityT != null) target.Delete(entityT.PrimaryKey);
						continue;
					}

					// A matched target whose own type is unknown to the method is deleted and
					// replaced by a fresh entity.
					if (method != null && method.ForceValidation && entityT != null)
					{
						if (method.FindEntityType(entityT?.Type) == null)
						{
							target.Delete(entityT.PrimaryKey);
							entityT = null;
						}
					}

					isNew = entityT == null;
					if (isNew)
						entityT = createTransientMethod(target, entityS);
					if (entityT != null)
					{
						entityT.Type = entityS.Type;
						entityT.OriginApp = entityS.OriginApp;
						entityT.OriginKey = copyKey;

						// isNew becomes the created flag: true lets the attribute copy replace
						// existing attributes, false enables the merge against the options'
						// original storage.
						source.CopyAttributes(target, entityS, entityT, isNew, options);

						// A transient source yields a transient copy that is not stored; the
						// callback still runs for it.
						if (entityS.IsPersistent) target.StoreWithDependencies(entityT);
						options.OnEntityCopiedAction?.Invoke(entityS, entityT);
					}
				}

				ts.Commit();
			}
		}

		/// <summary>
		/// Copies a diagram with lanes and shapes. itemsToKeep supplies target items, keyed by
		/// origin key, that shapes reuse instead of getting a copy. Options go to the diagram copy
		/// only; shapes are copied with default options.
		/// </summary>
		public static IDiagram CopyTo(
			this IStorage source,
			IStorage target,
			IDiagram diagramToCopy,
			StorageCopyOptions options,
			IEnumerable<IItem> itemsToKeep = null)
		{
			if (options == null) options = StorageCopyOptions.Empty;
			if (source == null) throw new ParameterException("source", "CopyTo");
			if (target == null) throw new ParameterException("target", "CopyTo");
			if (diagramToCopy == null) throw new ParameterException("diagramToCopy", "CopyTo");
			using (var ts = new TransactionScope(target))
			{
				var newDiagram = source.CopyToWithoutShapes(target, diagramToCopy, options);

				// Unlike CopyAssociationDiagram, origin keys are ensured first, so shapes without
				// one do not break the dictionary; itemsToKeep must still have distinct origin
				// keys.
				var shapes = diagramToCopy.GetShapes().Select(s => s.EnsureOriginKey())
					.ToDictionary(s => s.OriginKey, s => s);
				var copyShapes = new Dictionary<string, IShape>();
				var copyItems = itemsToKeep?.ToDictionary(i => i.OriginKey, i => i) ?? new Dictionary<string, IItem>();
				foreach (var shape in shapes.Values)
				{
					var newShape = source.CopyTo(target, shape, copyItems.ContainsKey(shape.Item.OriginKey) ? copyItems[shape.Item.OriginKey] : null, newDiagram);

					if (!copyItems.ContainsKey(shape.Item.OriginKey)) copyItems.Add(shape.Item.OriginKey, newShape.Item);
					copyShapes.Add(shape.OriginKey, newShape);
				}

				// Links are wired after all shapes exist; a link to a shape outside this diagram
				// makes the copyShapes lookup throw KeyNotFoundException.
				foreach (var shape in shapes.Values)
				{
					foreach (var sourceShape in shape.GetSourceShapes())
						copyShapes[shape.OriginKey].AddSourceShape(copyShapes[sourceShape.OriginKey]);
					foreach (var targetShape in shape.GetTargetShapes())
						copyShapes[shape.OriginKey].AddTargetShape(copyShapes[targetShape.OriginKey]);

					if (shape.Item.Kind != ItemKind.CXN) continue;

					foreach (var sourceItem in shape.Item.GetSourceItems())
						if (copyItems.ContainsKey(shape.Item.OriginKey) && copyItems.ContainsKey(sourceItem.OriginKey))
							copyItems[shape.Item.OriginKey].AddSourceItem(copyItems[sourceItem.OriginKey]);
					foreach (var targetItem in shape.Item.GetTargetItems())
						if (copyItems.ContainsKey(shape.Item.OriginKey) && copyItems.ContainsKey(targetItem.OriginKey))
							copyItems[shape.Item.OriginKey].AddTargetItem(copyItems[targetItem.OriginKey]);
				}

				ts.Commit();

				return newDiagram;
			}
		}

		/// <summary>
		/// Copies one shape with its attributes and attribute displays. A non-connection,
		/// non-structure-building shape whose item already exists in the target under the
		/// translated key reuses that item. Otherwise the given item is used, or the source item is
		/// copied; forceItemSwitch also forces this second path.
		/// </summary>
		public static IShape CopyTo(this IStorage source, IStorage target, IShape shape, IItem item = null,
			IDiagram newAssoicatedDiagram = null, StorageCopyOptions options = null, bool forceItemSwitch = false)
		{
			if (options == null) options = StorageCopyOptions.Empty;
			if (source == null) throw new ParameterException("source", "CopyTo");
			if (target == null) throw new ParameterException("target", "CopyTo");
			if (shape == null) throw new ParameterException("shape", "CopyTo");

			using (var ts = new TransactionScope(target))
			{
				shape.EnsureOriginKey();
				var newShape = target.CreateTransientShape();

				if (newAssoicatedDiagram != null)
				{
					newShape.Diagram = newAssoicatedDiagram;
				}
				else
				{
					// Without a new diagram, the copy is placed on the source shape's own diagram
					// object.
					newShape.Diagram = shape.Diagram;
				}

				newShape.Brush = shape.Brush;
				newShape.HasShadow = shape.HasShadow;
				newShape.IsActive = shape.IsActive;
				newShape.IsVisible = shape.IsVisible;
				newShape.Pen = shape.Pen;
				newShape.Points = shape.Points;
				newShape.Position = shape.Position;
				newShape.Size = shape.Size;
				newShape.SourceArrow = shape.SourceArrow;
				newShape.TargetArrow = shape.TargetArrow;
				newShape.Type = shape.Type;


				var targetShapeItem = target.LoadByOriginKey<IItem>(options.GetTargetOriginKey(shape.Item.OriginKey));

				// For example, a connection shape always gets item or a fresh copy of its item,
				// even when a target item with the same key exists.
				if (shape.Item.Kind == ItemKind.CXN || shape.IsStructureBuilding() || targetShapeItem == null ||
				    forceItemSwitch)
				{
					if (item != null)
					{
						newShape.Item = item;
					}
					else
					{
						newShape.Item = source.CopyTo(target, shape.Item, options);
					}
				}
				else
				{
					newShape.Item = targetShapeItem;
				}

				source.CopyOriginKey(target, shape, newShape, options);

				// created is true because the shape is always new here.
				source.CopyAttributes(target, shape, newShape, true, options);

				foreach (var attr in shape.GetAttributeDisplays())
				{
					source.CopyTo(target, attr, newShape, options);
				}

				// A copy within one storage records its source shape's origin key as copy source
				// and marks the shape's item as an unmodified copy.
				if (ReferenceEquals(source, target))
				{
					RelatedEntitiesContext.SetOriginKeys(newShape, "application/x-attribute.copy-source", new[] { shape.OriginKey });

					newShape.Item.SetSystemAttributeValue("application/x-attribute.is-unmodified-copy", true,
						CultureInfo.InvariantCulture);
				}

				// On another diagram, the copy records its base shape key: the source's own base
				// key when it has one, else its origin key, translated. Copying shape S yields
				// base key S, and copying that copy again still yields S. shape.Diagram must not
				// be null here.
				if (!shape.Diagram.Equals(newShape.Diagram))
				{
					var shapeKey = shape.GetAttributeValue<string>("application/x-attribute.release-cycle.base-shape-key") ??
					               shape.OriginKey;
					newShape.SetSystemAttributeValue("application/x-attribute.release-cycle.base-shape-key",
						options.GetTargetOriginKey(shapeKey), null);
				}

				// Stored only when the source shape is persistent; otherwise the caller receives a
				// transient shape to store itself.
				if (shape.IsPersistent) target.StoreWithDependencies(newShape);

				ts.Commit();

				return newShape;
			}
		}

		/// <summary>
		/// Creates a display for newShape with the source display's layout values; the font style
		/// is carried over by key as it is, without resolving a target font style.
		/// </summary>
		public static IAttributeDisplay
			CopyTo(this IStorage source, IStorage target, IAttributeDisplay attrDisp, IShape newShape,
				StorageCopyOptions options)
		{
			if (source == null) throw new ParameterException("source", "CopyTo");
			if (target == null) throw new ParameterException("target", "CopyTo");
			if (attrDisp == null) throw new ParameterException("attrDisp", "CopyTo");
			if (newShape == null) throw new ParameterException("newShape", "CopyTo");

			using (var ts = new TransactionScope(target))
			{
				var newAttrDisp = target.CreateTransientAttributeDisplay(newShape, attrDisp.Type);

				newAttrDisp.Alignment = attrDisp.Alignment;
				newAttrDisp.DisplayFlags = attrDisp.DisplayFlags;
				newAttrDisp.FontStyleKey = attrDisp.FontStyleKey;
				newAttrDisp.Offset = attrDisp.Offset;
				newAttrDisp.OrderNum = attrDisp.OrderNum;
				newAttrDisp.Port = attrDisp.Port;
				if (attrDisp is IAttributeDisplay2 iattrDisp2 && newAttrDisp is IAttributeDisplay2 inewAttrDisp2)
				{
					inewAttrDisp2.Rotation = iattrDisp2.Rotation;
					inewAttrDisp2.Size = iattrDisp2.Size;
				}

				ts.Commit();

				return newAttrDisp;
			}
		}

		/// <summary>
		/// Copies a user under userName, or under the original name when userName is null, with the
		/// user's type, origin key and attributes.
		/// </summary>
		public static IUser CopyTo(this IStorage source, IStorage target, IUser user, string userName = null,
			StorageCopyOptions options = null)
		{
			if (options == null) options = StorageCopyOptions.Empty;
			if (source == null) throw new ParameterException("source", "CopyTo");
			if (target == null) throw new ParameterException("target", "CopyTo");
			if (user == null) throw new ParameterException("user", "CopyTo");
			// Copying a user within the same storage under the same name, or with no name (which
			// keeps the original's), is refused, because the two users would have the same name.
			if (ReferenceEquals(source, target) && user.Name == (userName ?? user.Name))
				throw new InvalidOperationException();

			using (var ts = new TransactionScope(target))
			{
				user.EnsureOriginKey();
				// Created without a name; the name is set only after the attributes have been
				// copied.
				var result = target.CreateTransientUser(null);
				result.Type = user.Type;
				source.CopyOriginKey(target, user, result, options);
				source.CopyAttributes(target, user, result, true, options);

				result.Name = userName ?? user.Name;

				if (user.IsPersistent) target.StoreWithDependencies(result);

				ts.Commit();

				return result;
			}
		}

		/// <summary>
		/// Copies an item and writes the options' read-only flags onto it as attributes. The parent
		/// is the source item's parent object, not one resolved in the target.
		/// </summary>
		public static IItem CopyTo(this IStorage source, IStorage target, IItem item,
			StorageCopyOptions options = null)
		{
			if (options == null) options = StorageCopyOptions.Empty;
			if (source == null) throw new ParameterException("source", "CopyTo");
			if (target == null) throw new ParameterException("target", "CopyTo");
			if (item == null) throw new ParameterException("item", "CopyTo");

			using (var ts = new TransactionScope(target))
			{
				item.EnsureOriginKey();
				var result = target.CreateTransientItem(item.Kind);
				result.Parent = item.Parent;
				result.Type = item.Type;
				source.CopyOriginKey(target, item, result, options);
				source.CopyAttributes(target, item, result, true, options);
				result.SetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment",
					CultureInfo.InvariantCulture, options.IsChildReadOnlyCollectionOnAssignment);
				result.SetAttributeValue("application/x-attribute.is-child-readonly-on-assignment",
					CultureInfo.InvariantCulture, options.IsChildReadOnlyOnAssignment);
				result.SetAttributeValue("application/x-attribute.readonly-collection-context",
					CultureInfo.InvariantCulture, options.ReadOnlyCollectionContext);
				result.SetAttributeValue("application/x-attribute.readonly-context",
					CultureInfo.InvariantCulture, options.ReadOnlyContext);

				// A copy within one storage records its copy source, is marked as an unmodified
				// copy and is made deletable.
				if (ReferenceEquals(source, target))
				{
					RelatedEntitiesContext.SetOriginKeys(result, "application/x-attribute.copy-source", new[] { item.OriginKey });

					result.SetSystemAttributeValue("application/x-attribute.is-unmodified-copy", true,
						CultureInfo.InvariantCulture);

					result.SetAttributeValue("application/x-attribute.is-not-deletable",
						CultureInfo.InvariantCulture, false);
				}

				if (item.IsPersistent) target.StoreWithDependencies(result);

				ts.Commit();

				return result;
			}
		}

		/// <summary>
		/// Copies a lane; the diagram is set only when newAssoicatedDiagram is given, otherwise the
		/// copy has no diagram until the caller sets one.
		/// </summary>
		public static ILane CopyTo(this IStorage source, IStorage target, ILane lane,
			IDiagram newAssoicatedDiagram = null, StorageCopyOptions options = null)
		{
			if (options == null) options = StorageCopyOptions.Empty;
			if (source == null) throw new ParameterException("source", "CopyTo");
			if (target == null) throw new ParameterException("target", "CopyTo");
			if (lane == null) throw new ParameterException("lane", "CopyTo");

			using (var ts = new TransactionScope(target))
			{
				lane.EnsureOriginKey();
				var result = target.CreateTransientLane();
				if (newAssoicatedDiagram != null) result.Diagram = newAssoicatedDiagram;
				result.Brush = lane.Brush;
				result.Orientation = lane.Orientation;
				result.Pen = lane.Pen;
				result.Position = lane.Position;
				result.Size = lane.Size;
				result.Type = lane.Type;
				source.CopyOriginKey(target, lane, result, options);
				source.CopyAttributes(target, lane, result, true, options);

				if (ReferenceEquals(source, target))
				{
					RelatedEntitiesContext.SetOriginKeys(result, "application/x-attribute.copy-source", new[] { lane.OriginKey });
				}

				if (lane.IsPersistent) target.StoreWithDependencies(result);

				ts.Commit();

				return result;
			}
		}

		/// <summary>
		/// Copies a diagram with its attributes, read-only flags and lanes but without shapes. The
		/// parent is the source diagram's parent object.
		/// </summary>
		public static IDiagram CopyToWithoutShapes(this IStorage source, IStorage target, IDiagram diagramToCopy,
			StorageCopyOptions options = null)
		{
			if (options == null) options = StorageCopyOptions.Empty;
			if (source == null) throw new ParameterException("source", "CopyToWithoutShapes");
			if (target == null) throw new ParameterException("target", "CopyToWithoutShapes");
			if (diagramToCopy == null) throw new ParameterException("diagramToCopy", "CopyToWithoutShapes");

			using (var ts = new TransactionScope(target))
			{
				diagramToCopy.EnsureOriginKey();
				var result = target.CreateTransientDiagram();
				result.Parent = diagramToCopy.Parent;
				result.Type = diagramToCopy.Type;
				source.CopyOriginKey(target, diagramToCopy, result, options);
				source.CopyAttributes(target, diagramToCopy, result, true, options);
				result.SetAttributeValue("application/x-attribute.is-child-readonly-collection-on-assignment",
					CultureInfo.InvariantCulture, options.IsChildReadOnlyCollectionOnAssignment);
				result.SetAttributeValue("application/x-attribute.is-child-readonly-on-assignment",
					CultureInfo.InvariantCulture, options.IsChildReadOnlyOnAssignment);
				result.SetAttributeValue("application/x-attribute.readonly-collection-context",
					CultureInfo.InvariantCulture, options.ReadOnlyCollectionContext);
				result.SetAttributeValue("application/x-attribute.readonly-context",
					CultureInfo.InvariantCulture, options.ReadOnlyContext);

				// Lanes are copied with default options, so their origin keys are not mapped
				// through the caller's options.
				foreach (var lane in diagramToCopy.GetLanes())
					source.CopyTo(target, lane, result);

				if (ReferenceEquals(source, target))
				{
					RelatedEntitiesContext.SetOriginKeys(result, "application/x-attribute.copy-source",
						new[] { diagramToCopy.OriginKey });

					result.SetAttributeValue("application/x-attribute.is-not-deletable",
						CultureInfo.InvariantCulture, false);
				}

				ts.Commit();

				return result;
			}
		}

		/// <summary>
		/// Exports storage to a file storage at path, or into a temporary file that is then added
		/// to path when path is a folder. The entity copy is filtered by entityFilter and stamped
		/// with the last export date. Then the Update converter and DoneUpdateIds are carried over,
		/// the export storage's "Export" converter runs, automations run under an administrator
		/// context, and the file is closed. Failures return an Error result instead of throwing.
		/// </summary>
		public static OperationResult Export(this IStorage storage, string path,
			PluginOptions pluginOptions = null, Func<IEntity, bool> entityFilter = null,
			Action<IEntity, IEntity> onEntityCopiedAction = null,
			IEnumerable<string> automationOriginKeys = null,
			IEnumerable<IEntity> entityPreSelection = null)
		{
			var operationResult = new OperationResult();
			var context = ServiceLocator.Current.GetService<IContextService>()?.Current;
			// Without a current context nothing is exported and an Error result with no message is
			// returned.
			if (context == null) return operationResult.SetType(OperationResultType.Error);

			if (pluginOptions == null)
				pluginOptions = new PluginOptions(context.EventLog ?? ExternalServices.SystemEventLog, null);
			if (pluginOptions.EventLog == null)
				pluginOptions.EventLog = context.EventLog ?? ExternalServices.SystemEventLog;
			var fileBehaviour = context.Behaviours?.FileSystemBehaviour ?? new FileSystemBehaviour(context, null);

			var exportFolder = fileBehaviour.FolderExists(path);
			var tempFilename = path;

			if (exportFolder)
			{
				// With a registered file protocol the temporary name is the protocol key plus
				// "://" and a GUID in "N" format (32 hex digits); otherwise it is that GUID
				// combined with the folder path.
				if (FileSystemUtility.TryGetFileProtocol(context.FileProtocols, path, out _, out var fileProt))
				{
					tempFilename = string.Format(fileProt.Key + "://{0:N}", Guid.NewGuid());
				}
				else
				{
					tempFilename = Path.Combine(path, Guid.NewGuid().ToString("N"));
				}
			}

			IStorage exportStorage = null;
			try
			{
				exportStorage = tempFilename.CreateFileStorage(true, false);
			}
			catch (Exception e)
			{
				return operationResult.SetException(e).SetType(OperationResultType.Error)
					.AppendFormat(Base.Resources.Error_CannotLoadExportStorage, e.Message);
			}

			try
			{
				// Entities rejected by entityFilter are turned into null, which the copy drops;
				// conversions are not applied to the export.
				storage.CopyTo(exportStorage, new StorageCopyOptions
				{
					ApplyConversions = false,
					BeforeCopyEntity = e =>
					{
						if (entityFilter != null && !(entityFilter(e)))
						{
							return null;
						}

						return e;
					},
					OnEntityCopiedAction = onEntityCopiedAction,
					EntityPreSelection = entityPreSelection,
					CopyDateAttribute = "application/x-attribute.last-export-date",
					EventLog = pluginOptions.EventLog ?? context.EventLog
				});

				// These two objects are skipped by the object copy, so they are written to the
				// export storage explicitly here.
				var aliasList = storage.GetObject<Converter>("Update");
				var doneUpdateIds = storage.GetObject<DoneUpdateIds>();
				if (aliasList != null)
					exportStorage.SetObject("Update", aliasList);
				if (doneUpdateIds != null)
				{
					exportStorage.SetObject(doneUpdateIds);
				}

				// The "Export" converter is read from the export storage, which received it
				// through the object copy; a failed run only logs a warning.
				var converter = exportStorage.GetObject<Converter>("Export");
				if (converter != null)
				{
					if (!converter.Run(exportStorage, new ConverterOptions(pluginOptions.EventLog, pluginOptions.ReportLog)))
						pluginOptions.EventLog.LogWarning(0, "Exporter converter had not been executed successfully.");
				}

				// Automations run on a new thread whose context service is bound to the export
				// storage as administrator; each origin key is loaded from the current context's
				// storage, and entities the export context cannot run are skipped.
				using (var exportContext = new FixedContext(exportStorage, context, true))
				{
					ThreadManager.RunInNewThread(() =>
					{
						ServiceLocator.Current.RegisterInstance<IContextService>(
							new FixedContextService(exportContext, () => Role.Administrator));
						foreach (var eOriginKey in automationOriginKeys.CheckNull().ExcludeNullValues())
						{
							var e = context.Storage.LoadByOriginKey<IEntity>(eOriginKey);
							if (!exportContext.CanRunAutomation(e)) continue;
							exportContext.RunAutomation(e, new AutomationRunOptions(false, true));
						}
					}, true, false, true, null, "Export");
				}

				// Closed before the finally block disposes it; when an exception occurs, the
				// temporary file is not added to the folder.
				exportStorage.Close(true);
			}
			catch (Exception exception)
			{
				return operationResult.SetException(exception).SetType(OperationResultType.Error)
					.AppendFormat(Base.Resources.Error_CannotCopyStorage, exception.Message);
			}
			finally
			{
				exportStorage?.Dispose();
			}

			if (exportFolder)
			{
				fileBehaviour.AddFileToFolder(path, tempFilename);
			}

			return operationResult.SetType(OperationResultType.Success);
		}

		/// <summary>
		/// Finds the target counterpart of entity: first by its key attributes (using the target's
		/// method when the target has an application layer), then by its origin key translated
		/// through the options. Returns null when neither matches.
		/// </summary>
		public static TEntity GetMatchingEntity<TEntity>(
			TEntity entity,
			IStorage target,
			StorageCopyOptions options) where TEntity : class, IEntity
		{
			if (options == null) options = StorageCopyOptions.Empty;

			var method = (target as ApplicationLayerStorage)?.Context.Method;

			var entityT = entity.FindByKeyAttributes(target, method);
			if (entityT == null)
			{
				entityT = target.LoadByOriginKey<TEntity>(options.GetTargetOriginKey(entity.OriginKey));
			}

			return entityT;
		}

		/// <summary>
		/// Imports importStorage into storage. The current storage's configuration is first copied
		/// into the import storage and brought to its converter level, then entities are copied
		/// back into storage (bulk where supported). The "Import" converter runs on the imported
		/// entities, and the import storage is closed unsaved and disposed in any case.
		/// </summary>
		public static OperationDataResult<IEnumerable<IEntity>> Import(this IStorage storage,
			IStorage importStorage, IEventLog log, Func<IEntity, IEntity> beforeCopyEntity = null, Action<IEntity, IEntity> onEntityCopiedAction = null)
		{
			var operationResult = new OperationDataResult<IEnumerable<IEntity>>();
			try
			{
				// For an empty storage, its objects and customization items are copied into the
				// import storage with its Update converter applied, before the entities move the
				// other way.
				if (storage.IsEmpty)
				{
					storage.CopyTo(importStorage, new StorageCopyOptions
					{
						IncludeEntities = false,
						ApplyConversions = true,
						EventLog = log
					});
					operationResult.SetData(importStorage.CopyToUsingBulkImport(storage, beforeCopyEntity, onEntityCopiedAction));
				}
				else
				{
					importStorage.TryGetEvvitorConfigurationTemplate(out var importStorageConfigId);
					storage.TryGetEvvitorConfigurationTemplate(out var storageConfigId);
					// The copy proceeds when the import storage carries no configuration template
					// id or its id equals the current storage's; otherwise a Warning result is
					// returned and nothing is copied.
					if ((importStorageConfigId?.Id == null && storageConfigId?.Id == null) || 
					    (importStorageConfigId?.Id == null || importStorageConfigId.Id.Equals(storageConfigId.Id)))
					{
						// The first pass only copies the current configuration into the import
						// storage, without an application layer and without conversions.
						storage.CopyTo(importStorage, new StorageCopyOptions
						{
							EnforceTargetApplicationLayerStorage = false,
							IncludeEntities = false,
							ApplyConversions = false,
							EventLog = log
						});

						using (var importStorageContext = new FixedContext(importStorage, null, true))
						{
							// The second pass copies neither objects nor entities, so only the
							// conversion step runs, through the import storage's application layer
							// under an administrator context on a new thread.
							ThreadManager.RunInNewThread(() =>
							{
								ServiceLocator.Current.RegisterInstance<IContextService>(
									new FixedContextService(importStorageContext, () => Role.Administrator));
								storage.CopyTo(importStorageContext.Storage, new StorageCopyOptions
								{
									IncludeEntities = false,
									ApplyConversions = true,
									IncludeObjects = false,
									EventLog = log
								});
							}, true, false, true, null, "Import");
							// The current storage's "ImportOnSource" converter is then run on the
							// import storage; a failure is logged and the scope is still
							// committed.
							var converter = storage.GetObject<Converter>("ImportOnSource");
							if (converter != null)
							{
								using (var transactionScope = new TransactionScope(importStorage))
								{
									try
									{
										converter.Run(importStorageContext.Storage, false);
									}
									catch (Exception exception)
									{
										log.LogWarning(0, "Importer converter had not been executed successfully.");
										exception.LogException();
									}

									transactionScope.Commit();
								}
							}
						}

						operationResult.SetData(importStorage.CopyToUsingBulkImport(storage, beforeCopyEntity,
							onEntityCopiedAction));
					}
					else
					{
						log.LogInformation(0, Base.Resources.Error_ConfigurationNotMatching);
						return operationResult.SetType(OperationResultType.Warning)
							.AppendFormat(Base.Resources.Error_CannotCopyStorage);
					}
				}

				// The "Import" converter receives the entities reported by the entity copy; a
				// false result only logs a warning.
				var converter2 = storage.GetObject<Converter>("Import");
				if (converter2 != null)
				{
					using (var transactionScope = new TransactionScope(storage))
					{
						if (!converter2.Run(operationResult.Data))
							log.LogWarning(0, "Importer converter had not been executed successfully.");

						transactionScope.Commit();
					}
				}

				storage.Save();
				return operationResult.SetType(OperationResultType.Success);
			}
			catch (Exception exception)
			{
				// Any exception is logged and turned into an Error result; the finally block still
				// closes the import storage unsaved and recompiles the target's context.
				log.LogException(exception);
				return operationResult.SetException(exception).SetType(OperationResultType.Error)
					.AppendFormat(Base.Resources.Error_CannotLoadExportStorage, exception.Message);
			}
			finally
			{
				importStorage.Try(s => s.Close(false));
				importStorage?.Dispose();
				(storage as ApplicationLayerStorage)?.Context.Compile();
			}
		}

		/// <summary>
		/// Points the options' origin-key mapping at an editable version of the source entity's
		/// counterpart in targetContext, so later copies with these options write into that
		/// version. Returns without change when there is no release behaviour, no counterpart, the
		/// counterpart is not a version entity, it is in process, hidden or shown, or it has no
		/// facet or proxy.
		/// </summary>
		public static void SwitchToNewVersionForReleasableNonInProcess(this IEntity sourceEntity, IContext targetContext,
			StorageCopyOptions storageCopyOptions)
		{
			var releaseBehaviour = targetContext.Behaviours.ReleaseBehaviour;
			if (releaseBehaviour == null) return;

			var sourceEntityOriginKey = sourceEntity.EnsureOriginKey().OriginKey;

			// An existing mapping is followed first, so a second call for the same source looks up
			// the version chosen before.
			if (storageCopyOptions.OriginKeyMapping.ContainsKey(sourceEntityOriginKey))
				sourceEntityOriginKey = storageCopyOptions.OriginKeyMapping[sourceEntityOriginKey];


			var entity = targetContext.Storage.LoadByOriginKey<IEntity>(sourceEntityOriginKey);
			if (entity == null) return;

			var elemType = releaseBehaviour.GetReleaseCycleElementType(entity);
			if (elemType == null || !elemType.IsVersionEntity(entity)) return;

			if (releaseBehaviour.IsInStateInProcess(entity) ||
			    releaseBehaviour.IsInStateHide(entity) ||
			    releaseBehaviour.IsInStateShow(entity))
				return;

			var facet = targetContext.Rules.DetermineFacet(entity);
			if (facet == null) return;

			// The version lookup and creation run under an administrator token with the system
			// user and the facet's default view.
			var originalToken = new ContextToken(targetContext,
				Role.Administrator, targetContext.Storage.GetSystemUser(), facet, facet.DefaultFacetView);

			var proxy = Evvitor.Base.Framework.BusinessObjects.ProxyBase.Get(targetContext, entity);
			if (proxy == null) return;

			var lastVersionEntity = releaseBehaviour.GetLastVersionEntity(entity, originalToken, LastVersionStrategy.DetectFromRole);
			// Without an in-process last version, a new version is created, or
			// InvalidOperationException is thrown when none can be created; with one, the source
			// key is mapped to that version.
			if (lastVersionEntity == null || !releaseBehaviour.IsInStateInProcess(lastVersionEntity))
			{
				if (releaseBehaviour.CanCreateNewVersion(proxy.PrimaryEntity))
				{
					proxy = releaseBehaviour.CreateNewVersion(originalToken, proxy, out var newentities);
					foreach (var entityIt in newentities)
					{
						// Each new entity is mapped from its copy-source origin key; a new entity
						// V2 with copy source K1 gives OriginKeyMapping[K1] = V2's origin key.
						var originKeySource =
							RelatedEntitiesContext.GetOriginKey(entityIt, "application/x-attribute.copy-source", null);

						storageCopyOptions.OriginKeyMapping[originKeySource] =
							entityIt.EnsureOriginKey().OriginKey;
					}
				}
				else
				{
					throw new InvalidOperationException("No target found - an editable or create-able new version was expected.");
				}
			}
			else
			{
				storageCopyOptions.OriginKeyMapping[sourceEntityOriginKey] =
					lastVersionEntity.EnsureOriginKey().OriginKey;
			}
		}

		/// <summary>
		/// Runs the source's "Update" converter on the target, then its "PostUpdate" converter, and
		/// stores the source converter as the target's Update converter. Does nothing when the
		/// source has no Update converter.
		/// </summary>
		private static void ApplyConversions(IStorage source, IStorage target, StorageCopyOptions options)
		{
			var converter = source.GetObject<Converter>("Update");
			if (converter == null) return;
			var converterTarget = target.GetObject<Converter>("Update");

			var doneUpdatIds = target.GetObject<DoneUpdateIds>();
			// A target with its own Update converter but no DoneUpdateIds record is given one
			// seeded with the ids of all entries of that converter.
			if (doneUpdatIds == null && converterTarget != null)
			{
				doneUpdatIds = new DoneUpdateIds(converterTarget.OrderedEntries.Select(e => e.Id));
				target.SetObject(doneUpdatIds);
			}
			try
			{
				// A failing run is logged as a warning and returns at once: the target keeps its
				// previous Update converter and PostUpdate is not run.
				converter.Run(target, null, options.CommitOnEachStep);
			}
			catch (Exception exc)
			{
				options.EventLog.LogWarning(0, "Update converter had not been executed successfully.");
				options.EventLog.LogException(exc);
				return;
			}


			var postConverter = target.GetObject<Converter>("PostUpdate");
			if (postConverter != null)
				postConverter.Run(target, false);

			// The done-id record is pruned of ids missing from the new converter and saved only
			// when RemoveNotFoundIds reports a change.
			target.SetObject("Update", converter);
			var doneUpdateIds = target.GetObject<DoneUpdateIds>();
			if (doneUpdateIds != null && doneUpdateIds.RemoveNotFoundIds(converter))
			{
				target.SetObject(doneUpdateIds);
			}
		}

		/// <summary>
		/// Three-way merge for one attribute; true means the incoming value is written.
		/// sourceChanged compares the original with the target's current value, and targetChanged
		/// compares the original with the incoming value. Original A, current A, incoming C gives
		/// true; original A, current B, incoming A gives false and keeps B. When both differ, the
		/// change mode decides.
		/// </summary>
		private static bool ConsiderOriginalForAttribute<TEntity>(
			TEntity source, TEntity originalEntity, TEntity target,
			AttributeDataType attributeDataType, string type,
			CultureInfo validatedCulture,
			object value, StorageCopyOptions options)
			where TEntity : class, IEntity
		{
			if (options.OriginalStorage == null) throw new StorageCopyExceptionMissingOriginal(source);

			var originalValue = originalEntity.GetAttributeValue(type, validatedCulture);
			var targetValue = target.GetAttributeValue(type, validatedCulture);
			var sourceChanged = !StorageUtility.ValueEquals(attributeDataType, originalValue, targetValue);
			var targetChanged = !StorageUtility.ValueEquals(attributeDataType, originalValue, value);

			if (!sourceChanged) return true;
			if (!targetChanged)
				return false;

			switch (options.OriginalStorageChangeMode)
			{
				case StorageCopyOptions.ChangeMode.PreferChangesInSourceStorage:
					return true;
				case StorageCopyOptions.ChangeMode.PreferChangesInTargetStorage:
					return false;
				// The throwing mode accepts a changed target only when it already holds the
				// incoming value: original A, current B, incoming B gives true; incoming C throws
				// StorageCopyExceptionOriginalChanged. Unlisted modes also give true.
				case StorageCopyOptions.ChangeMode.ThrowsExceptionIfChangesInTargetStorage:
					if (!StorageUtility.ValueEquals(attributeDataType, targetValue, value))
						throw new StorageCopyExceptionOriginalChanged(target, type, originalValue, targetValue, value);
					break;
			}

			return true;
		}

		/// <summary>
		/// Copies all entities from importStorage into storage and returns the resulting target
		/// entities. A storage that can bulk import receives them through a BulkData buffer and a
		/// single bulk run, which throws ApplicationException on failure and is followed by the
		/// PostUpdate converter. Otherwise the plain copy collects every copied target entity in a
		/// set, so duplicates appear once.
		/// </summary>
		private static IEnumerable<IEntity> CopyToUsingBulkImport(this IStorage importStorage, IStorage storage,
			Func<IEntity, IEntity> beforeCopyEntity, Action<IEntity, IEntity> onEntityCopiedAction)
		{
			var bulk = storage as IStorageBulkImport;
			IEnumerable<IEntity> importedEntities;
			if (bulk != null && bulk.CanRunBulkImport)
			{
				using (var bulkData = new BulkData((IStorage)bulk))
				{
					importStorage.CopyTo(bulkData, new StorageCopyOptions
					{
						BeforeCopyEntity = beforeCopyEntity,
						OnEntityCopiedAction = onEntityCopiedAction,
						EventLog = storage.GetEventLog()
					});

					var operationResult = bulk.RunBulkImport(bulkData);
					if (operationResult.Type != OperationResultType.Success)
					{
						throw new ApplicationException($"Bulk Import failed: {operationResult.Message}.");
					}

					var postConverter = storage.GetObject<Converter>("PostUpdate");
					if (postConverter != null)
						postConverter.Run(storage, false);

					importedEntities = operationResult.Data;
				}
			}
			else
			{
				var entities = new HashSet<IEntity>();
				importStorage.CopyTo(storage, new StorageCopyOptions
				{
					BeforeCopyEntity = beforeCopyEntity,
					OnEntityCopiedAction = (e1, e2) =>
					{
						onEntityCopiedAction?.Invoke(e1, e2);
						entities.Add(e2);
					},
					ApplyConversions = false
				});
				return entities;
			}

			return importedEntities;
		}

		/// <summary>
		/// Maps an attribute copy mode to a decision for this copy. CopyOnlyInSameStorage yields
		/// true within one storage object and false across two; DoNotCopyToNewVersion yields false
		/// only when copying a new version. Modes not listed yield true.
		/// </summary>
		private static bool DoCopy(IStorage sourceStorage, IStorage targetStorage,
			AttributeCopyMode sourceCopyMode, StorageCopyOptions options)
		{
			switch (sourceCopyMode)
			{
				case AttributeCopyMode.CopyInOtherStorageAndToNewVersion:
					return !ReferenceEquals(sourceStorage, targetStorage) || options.CopyNewVersion;
				case AttributeCopyMode.CopyOnlyInSameStorage:
					return ReferenceEquals(sourceStorage, targetStorage);
				case AttributeCopyMode.CopyOnlyInOtherStorage:
					return !ReferenceEquals(sourceStorage, targetStorage);
				case AttributeCopyMode.DoNotCopy:
					return false;
				case AttributeCopyMode.DoNotCopyToNewVersion:
					return !options.CopyNewVersion;
			}

			return true;
		}

		/// <summary>
		/// Finds the copy mode for attr: the source entity type's attribute definition wins, then
		/// the registered storage attribute, then the application attribute type; without any of
		/// these the default mode is returned.
		/// </summary>
		private static AttributeCopyMode FindSourceCopyMode(
			IEntityType sourceEntityType, IAttribute attr)
		{
			var sourceCopyMode = AttributeCopyMode.Allways;
			var attTypeFrom =
				sourceEntityType?.OrderedAttributeTypes.FirstOrDefault(a => a.Key == attr.Type);

			if (attTypeFrom != null)
			{
				sourceCopyMode = attTypeFrom.CopyMode;
			}
			else
			{
				var storageAttribute = ExternalServices.GetStorageAttribute(attr.Type);
				if (storageAttribute != null)
				{
					sourceCopyMode = storageAttribute.CopyMode;
				}
				else
				{
					var systemAttribute = StorageAttributes.GetApplicationAttributeType(attr.Type);
					if (systemAttribute != null)
					{
						sourceCopyMode = systemAttribute.CopyMode;
					}
				}
			}

			return sourceCopyMode;
		}

		/// <summary>
		/// Lists the entities of one kind to copy: the options' pre-selection when set (entities of
		/// other kinds are ignored), otherwise all entities of that kind in source. The entity hook
		/// may replace or drop them, and Except removes excludeEntities as well as duplicates.
		/// </summary>
		private static List<TEntity> GetToCopyEntitiesOfType<TEntity>(this IStorage source,
			StorageCopyOptions options, List<TEntity> excludeEntities = null)
			where TEntity : class, IEntity
		{
			var entities = (options.EntityPreSelection?.OfType<TEntity>()
			                ?? source.FindEntities<TEntity>()).Select(e => options.OnBeforeCopyEntity(e)).OfType<TEntity>();
			return entities
				.EnsureOriginKey().Except(excludeEntities.CheckNull())
				.ToList();
		}

		/// <summary>
		/// Orders attributes for writing: null attributes and types last, application/ types first,
		/// then ATC_ types, then the remaining types with the release state attribute last and by
		/// their index in the method's entity type; equal tiers fall back to ordinal type order and
		/// then culture LCID.
		/// </summary>
		private class AttributeSortComparer : IComparer<IAttribute>
		{
			private readonly Evvitor.Base.Framework.FrameworkServices.Configuration.Behaviours _behaviours;
			private readonly IMethod _method;

			/// <summary>
			/// The first three values are returned unchanged as comparison results; Continue means
			/// both operands are non-null and comparison goes on.
			/// </summary>
			private enum NullCompareResult
			{
				// Summary:
				//     The x type is defined as less than y type.
				Result_X_Before_Y = -1,
				//
				// Summary:
				//     Both x and y type are equal.                     
				Result_Equal = 0,
				//
				// Summary:
				//     The x type is defined as more than y type.
				Result_Y_Before_X = 1,

				Continue = 2
			}

			public AttributeSortComparer(IMethod method = null,
				Evvitor.Base.Framework.FrameworkServices.Configuration.Behaviours behaviours = null)
			{
				_method = method;
				_behaviours = behaviours;
			}

			/// <summary>
			/// Example: "application/x-attribute.originkey" before "ATC_NAME" gives -1, and
			/// "ATC_NAME" before a plain type gives -1.
			/// </summary>
			public int Compare(IAttribute x, IAttribute y)
			{
				var compareNullResult = NullCompare(x, y);
				if (compareNullResult != NullCompareResult.Continue) return (int)compareNullResult;

				compareNullResult = NullCompare(x.Type, y.Type);
				if (compareNullResult != NullCompareResult.Continue) return (int)compareNullResult;

				//special key for attributes not to be sorted by datatypes first(like system attributes)
				if (x.Type.StartsWith("application/", StringComparison.Ordinal) &&
				    !y.Type.StartsWith("application/", StringComparison.Ordinal))
					return -1;
				// Two application/ types, or two ATC_ types, skip the remaining tiers and are
				// ordered by ordinal type comparison.
				if (y.Type.StartsWith("application/", StringComparison.Ordinal))
				{
					if (!x.Type.StartsWith("application/", StringComparison.Ordinal))
						return 1;
				}
				else
				{
					if (x.Type.StartsWith("ATC_", StringComparison.Ordinal) &&
					    !y.Type.StartsWith("ATC_", StringComparison.Ordinal))
						return -1;
					if (y.Type.StartsWith("ATC_", StringComparison.Ordinal))
					{
						if (!x.Type.StartsWith("ATC_", StringComparison.Ordinal))
							return 1;
					}
					else
					{
						compareNullResult = NullCompare(x.Entity, y.Entity);
						if (compareNullResult != NullCompareResult.Continue) return (int)compareNullResult;

						compareNullResult = NullCompare(x.Entity.Storage, y.Entity.Storage);
						if (compareNullResult != NullCompareResult.Continue) return (int)compareNullResult;

						// The release state attribute sorts after the other attributes: isStateX
						// true against false gives true.CompareTo(false) = 1.
						var releaseBehaviour = _behaviours?.ReleaseBehaviour;
						if (releaseBehaviour != null)
						{
							var releaseCycleElementType = releaseBehaviour.GetReleaseCycleElementType(x.Entity);
							if (releaseCycleElementType != null)
							{
								var isStateX = x.Type.Equals(releaseCycleElementType.StateAttribute, StringComparison.Ordinal);
								var isStateY = y.Type.Equals(releaseCycleElementType.StateAttribute, StringComparison.Ordinal);
								if (!isStateX.Equals(isStateY)) return isStateX.CompareTo(isStateY);
							}
						}

						var entityTypeX = _method?.FindEntityType(x.Entity);
						var entityTypeY = _method?.FindEntityType(x.Entity);
						compareNullResult = NullCompare(entityTypeX, entityTypeY);
						if (compareNullResult != NullCompareResult.Continue) return (int)compareNullResult;

						var indexAttrX = entityTypeX?.GetIndexOfAttribute(x.Type);
						var indexAttrY = entityTypeY?.GetIndexOfAttribute(y.Type);
						compareNullResult = NullCompare(indexAttrX, indexAttrY);
						if (compareNullResult != NullCompareResult.Continue) return (int)compareNullResult;

						// Equal indexes fall through to the ordinal type comparison.
						if (!indexAttrX.Value.Equals(indexAttrY.Value))
							return indexAttrX.Value.CompareTo(indexAttrY.Value);
					}
				}

				if (!x.Type.Equals(y.Type)) return string.Compare(x.Type, y.Type, StringComparison.Ordinal);

				compareNullResult = NullCompare(x.Culture, y.Culture);
				if (compareNullResult != NullCompareResult.Continue) return (int)compareNullResult;
				// The same type in different cultures is ordered by LCID, with a null culture
				// last.
				return x.Culture.LCID.CompareTo(y.Culture.LCID);
			}

			/// <summary>
			/// Ranks a null operand after a non-null one; two nulls are equal; Continue signals
			/// that both are present.
			/// </summary>
			private NullCompareResult NullCompare(object x, object y)
			{
				if (x == null)
				{
					if (y == null)
						return NullCompareResult.Result_Equal;
					return NullCompareResult.Result_Y_Before_X;
				}

				if (y == null)
					return NullCompareResult.Result_X_Before_Y;

				return NullCompareResult.Continue;
			}
		}

		/// <summary>
		/// Runs a clean-up step on a storage that may be missing or already broken: nothing is done
		/// without a storage, and an exception of the step is only logged.
		/// </summary>
		public static void Try(this IStorage storage, Action<IStorage> action)
		{
			if (storage == null)
			{
				return;
			}

			try
			{
				action(storage);
			}
			catch (Exception exception)
			{
				exception.LogException();
			}
		}
	}
}
