/*
 * Turns a stored entity describing an external system into configuration. Configure reads the
 * entity's AT_ID, creates an item type and an element type for it, and hides two detail groups for
 * that item type. It then opens the zip package linked from the entity and reads its manifest.xml.
 * From the manifest it builds attributes, detail groups, localized strings, selection values,
 * endpoint filters and default values. It also turns the package's converter files into default
 * values. One dictionary, mapping manifest item keys to the created attribute names, is filled
 * while the groups are processed and is then used to rewrite references in defaults, endpoint
 * settings and file contents, so groups must be processed before any of those.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Base.RegularExpressions;

using Attribute = Evvitor.Base.Framework.FrameworkServices.Configuration.Attribute;
using ExternalSystemType =
	Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes.ExternalSystemType;
using ExternalSystemTypes = Evvitor.Base.Framework.FrameworkServices.Configuration.ExternalSystemTypes;

namespace Evvitor.Base.Framework.Services.Customizations
{
	/// <summary>
	/// Configuration customization applied to entities whose type is CONFIG_ENTITY_TYPE; builds its
	/// result from the entity's package and manifest.
	/// </summary>
	public class CreateExternalSystemTypeCustomization : ConfigCustomizationBase
	{
		#region Constants

		/// <summary>
		/// Returned by ConfigurationEntityType.
		/// </summary>
		private const string CONFIG_ENTITY_TYPE = "OTX_CUSTOMIZATION_EXTERNAL_SYSTEM_TYPE";
		/// <summary>
		/// Keys of item-type attributes that receive file-derived defaults. Configure creates refs
		/// for the first-link and last-unlink keys if they are absent; the other three are added
		/// when their files are processed.
		/// </summary>
		private const string CONFIG_FILE_PATH_FIRST_LINK = "ATX_CONVERTER_CONFIG_FILE_PATH_FIRST_LINK";
		private const string CONFIG_FILE_PATH_LAST_UNLINK = "ATX_CONVERTER_CONFIG_FILE_PATH_LAST_UNLINK";
		private const string CONFIG_FILE_PATH_LINK = "ATX_CONVERTER_CONFIG_FILE_PATH";
		private const string CONFIG_FILE_PATH_UNLINK = "ATX_CONVERTER_CONFIG_FILE_PATH_UNLINK";
		private const string CONFIG_FILE_PATH_UPDATE = "ATX_CONVERTER_CONFIG_FILE_PATH_UPDATE";

		#endregion Constants

		#region Fields

		/// <summary>
		/// Shared by all instances and used only by ReplaceCustomAttributeReferences, which reads a
		/// group named "Name" from each match.
		/// </summary>
		private static Regex _formatter = new FormatterRegex();

		#endregion Fields

		#region Constructors

		public CreateExternalSystemTypeCustomization()
		{
		}

		#endregion Constructors

		#region Properties

		/// <summary>
		/// Ties this customization to the entity type constant above.
		/// </summary>
		public override string ConfigurationEntityType => CONFIG_ENTITY_TYPE;

		#endregion Properties

		#region Methods

		/// <summary>
		/// Returns false when the entity has no usable first link, the file does not exist, or the
		/// manifest cannot be read. Otherwise it runs the optional action while the archive is open
		/// and returns true whatever the action does. With a null action it only checks that the
		/// package and its manifest load.
		/// </summary>
		public static bool LoadPackage(IContext sysAdminContext, IEntity entity,
			Action<ZipArchive, ExternalSystemType>? action)
		{
			LinksValue? package = StorageUtility.GetAttributeValue<LinksValue>(entity,
				"ATX_EXTERNAL_SYSTEM_TYPE_PACKAGE", CultureInfo.InvariantCulture);

			// Only the first link of the package attribute is considered; any further links are
			// ignored.
			Link? link = package?.Links?.FirstOrDefault();

			if (!link.HasValue || string.IsNullOrWhiteSpace(link.Value.Locator))
				return false;

			string filePath = string.IsNullOrWhiteSpace(link.Value.FileProtocolKey)
				? link.Value.Locator
				: link.Value.FileProtocolKey + "://" + link.Value.Locator;

			if (!sysAdminContext.Behaviours.FileSystemBehaviour.Exists(filePath))
				return false;

			using Stream packageStream = sysAdminContext.Behaviours.FileSystemBehaviour.Open(filePath);

			using ZipArchive packageArchive = new(packageStream, ZipArchiveMode.Read);

			// GetManifest logs and swallows its own errors, so a broken manifest surfaces here
			// only as a false result.
			ExternalSystemType? manifest = GetManifest(packageArchive);
			if (manifest is null)
				return false;

			// The action runs inside the using scopes. Anything it reads from the archive,
			// including the deferred GetFiles queries, must be enumerated before it returns.
			action?.Invoke(packageArchive, manifest);

			return true;
		}

		/// <summary>
		/// Creates a group definition and updates existing view groups and strings.
		/// </summary>
		private static GroupDefinition CreateGroupDefinition(IContext context, ItemType itemType,
			ContentDefinition detailContentDefinition, ExternalSystemTypes.DetailGroup group)
		{
			// Group keys come only from the manifest group key; for example, "Main" gives
			// "ExternalSystemMainSettings". Several external systems can therefore share one
			// group, and the per-item-type filters tell them apart.
			string groupKey = $"ExternalSystem{group.Key}Settings";

			// An existing group is reused, and a new one is appended to the ordered list.
			if (!context.Views.GroupDefinitions.TryGetValue(groupKey, out GroupDefinition? groupDefinition))
			{
				groupDefinition = new GroupDefinition
				{
					Key = groupKey
				};

				context.Views.OrderedGroupDefinitions.Add(groupDefinition);
			}

			// The filter is added once per item type name, so running the customization again does
			// not duplicate it.
			if (!groupDefinition.Filters.Any(f => f.Key == itemType.Name))
				groupDefinition.Filters.Add(new Filter
				{
					Key = itemType.Name,
					Mode = FilterMode.Any
				});

			// The same reuse-or-append rule applies to the group reference inside the detail
			// content definition.
			if (!detailContentDefinition.GroupRefs.TryGetValue(groupKey, out GroupRef? groupRef))
			{
				groupRef = new GroupRef
				{
					Key = groupKey
				};

				detailContentDefinition.OrderedGroups.Add(groupRef);
			}

			if (!groupRef.Filters.Any(f => f.Key == itemType.Name))
				groupRef.Filters.Add(new Filter
				{
					Key = itemType.Name,
					Mode = FilterMode.Any
				});

			// Each culture the manifest supplies gets a string; cultures with no Strings object
			// are skipped, and the TryAddString result is discarded.
			foreach ((CultureInfo culture, string name) in group.Strings.GetNames(context))
			{
				Strings? strings = context.GetStrings(culture);
				_ = strings?.TryAddString($"Views.Group.{groupKey}", name, TextQuality.Unknown);
			}

			foreach ((CultureInfo culture, string name) in group.Strings.GetDescriptions(context))
			{
				Strings? strings = context.GetStrings(culture);
				// The description key is the group string key plus the Description variant, for
				// example "Views.Group.ExternalSystemMainSettings." followed by that variant.
				_ = strings?.TryAddString($"Views.Group.{groupKey}.{CultureVariant.Description}", name,
					TextQuality.Unknown);
			}

			foreach ((CultureInfo culture, string name) in group.Strings.GetToolTips(context))
			{
				Strings? strings = context.GetStrings(culture);
				_ = strings?.TryAddString($"Views.Group.{groupKey}.{CultureVariant.ToolTip}", name,
					TextQuality.Unknown);
			}

			return groupDefinition;
		}

		/// <summary>
		/// Reads the root entry named exactly "manifest.xml" and deserializes it. It returns null
		/// when the entry is missing or when opening, reading or deserializing throws; exceptions
		/// are logged first.
		/// </summary>
		private static ExternalSystemType? GetManifest(ZipArchive zipArchive)
		{
			try
			{
				ZipArchiveEntry? manifest = zipArchive.GetEntry("manifest.xml");
				if (manifest is null)
					return null;

				using Stream manifestStream = manifest.Open();

				using StreamReader reader = new(manifestStream);

				string xml = reader.ReadToEnd();
				return SerializationUtility.FromXml<ExternalSystemType>(xml);
			}
			catch (Exception ex)
			{
				LoggingUtility.LogException(ex);
				return null;
			}
		}

		/// <summary>
		/// Applies manifest attribute defaults to the item type. Entries with a blank key or a null
		/// value are skipped. Each key is mapped to its created attribute name when it has one;
		/// otherwise it is used as is, so it can target attributes that are not in the manifest.
		/// </summary>
		private static void ProcessAttributeDefaults(ItemType itemType, ExternalSystemType manifest,
			Dictionary<string, string> attributeMappings)
		{
			foreach (ExternalSystemTypes.AttributeDefault attribute in manifest.OrderedAttributeDefaults)
			{
				if (string.IsNullOrWhiteSpace(attribute.Key) || attribute.Value is null)
					continue;

				string attrKey = attributeMappings.ContainsKey(attribute.Key)
					? attributeMappings[attribute.Key]
					: attribute.Key;

				// The attribute is matched by key without regard to case, so "abc" updates an
				// existing "ABC" reference instead of adding a second one.
				AttributeTypeRef? attributeTypeRef =
					itemType.LocalOrderedAttributeTypes.FirstOrDefault(t =>
						StringComparer.OrdinalIgnoreCase.Equals(attrKey, t.Key));

				// References inside the value are rewritten to created attribute names before it
				// is stored.
				string value = ReplaceCustomAttributeReferences(attributeMappings, attribute.Value);

				if (attributeTypeRef is null)
				{
					itemType.LocalOrderedAttributeTypes.Add(
						new AttributeTypeRef
						{
							Key = attrKey,
							ValueGenerator = new DefaultValueGenerator { Value = value }
						});
				}
				else
				{
					// An existing reference keeps its other settings, but its value generator is
					// always replaced.
					attributeTypeRef.ValueGenerator = new DefaultValueGenerator { Value = value };
				}
			}
		}

		/// <summary>
		/// Packs file contents into one links value, with each file embedded as Base64, and stores
		/// the serialized result as the default of the given attribute. Even an empty file list
		/// produces a serialized empty links value that overwrites an existing default.
		/// </summary>
		private static void ProcessFilesToAttributeDefault(IContext context,
			IEnumerable<Tuple<string, string>> files, ItemType itemType, string attributeType,
			Dictionary<string, string> attributeMappings)
		{
			LinksValue fileValue = new();

			// The protocol is looked up once for all files, and the lookup result is not checked.
			context.FileProtocols.TryGetProtocol("Base64", out IFileProtocol? proto);

			// Enumerating here is what actually reads the zip entries when the list comes from
			// GetFiles.
			foreach (Tuple<string, string> file in files.CheckNull())
			{
				// References in the file text are rewritten first, then the text is encoded as
				// UTF-8 bytes and then as Base64.
				byte[] fileContent = Encoding.UTF8.GetBytes(ReplaceCustomAttributeReferences(attributeMappings,
					file.Item2));

				// The entry name becomes the link name, and the MIME type comes from its
				// extension; for example, "a.xml" is looked up by ".xml".
				fileValue.AddLink(proto!, file.Item1, Convert.ToBase64String(fileContent),
					MimeTypeUtility.GetMIMEType(Path.GetExtension(file.Item1)));
			}

			string fileValueString = fileValue.Serialize();

			AttributeTypeRef? attributeTypeRef =
				itemType.LocalOrderedAttributeTypes.FirstOrDefault(t =>
					StringComparer.OrdinalIgnoreCase.Equals(attributeType, t.Key));

			if (attributeTypeRef is null)
			{
				itemType.LocalOrderedAttributeTypes.Add(
					new AttributeTypeRef
					{
						Key = attributeType,
						ValueGenerator = new DefaultValueGenerator { Value = fileValueString }
					});
			}
			else
			{
				attributeTypeRef.ValueGenerator = new DefaultValueGenerator { Value = fileValueString };
			}
		}

		/// <summary>
		/// Replaces all custom attribute references
		/// </summary>
		/// <param name="attributeMappings">ATX attribute mappings</param>
		/// <param name="value">the value</param>
		private static string ReplaceCustomAttributeReferences(Dictionary<string, string> attributeMappings,
			string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return value;

			// Inside each match, only the text of the "Name" group is swapped for its mapped
			// attribute name, so the rest of the match is kept. Unmapped names leave the match
			// untouched.
			return _formatter.Replace(value, m =>
			{
				string str = m.Groups["Name"].Value;
				return attributeMappings.ContainsKey(str) ? m.Value.Replace(str, attributeMappings[str]) : m.Value;
			});
		}

		/// <summary>
		/// Wires an external value endpoint into the attribute reference. Nothing happens when the
		/// endpoint or its URL is blank. Otherwise it sets a fresh selection filter with five
		/// endpoint settings and a fresh changing-event handler, replacing any earlier definitions
		/// on the reference.
		/// </summary>
		private static void SetSelectionFilter(ExternalSystemTypes.SelectionValueBase selectionValueBase,
			AttributeTypeRef attributeTypeRef, Dictionary<string, string> attributeMappings)
		{
			ExternalSystemTypes.ValuesEndpointSettings? endpoint = selectionValueBase.ValuesEndpoint;
			if (string.IsNullOrWhiteSpace(endpoint?.Url))
				return;

			attributeTypeRef.SelectionFilterDefinition = new AttributeSelectionFilterDefinition
			{
				Implementation = "ExternalSystemValuesSelectionFilter"
			};

			// Settings is emptied, so only the five settings added below are present.
			attributeTypeRef.SelectionFilterDefinition.Settings.Clear();

			// The URL, headers, user name and password all have attribute references rewritten;
			// the method is only formatted as text.
			attributeTypeRef.SelectionFilterDefinition.Settings.Add(new KeyValueSetting
			{
				Name = "EndpointUrl",
				Value = ReplaceCustomAttributeReferences(attributeMappings, endpoint!.Url)
			});

			attributeTypeRef.SelectionFilterDefinition.Settings.Add(new KeyValueSetting
			{
				Name = "EndpointMethod",
				Value = $"{endpoint.Method}"
			});

			attributeTypeRef.SelectionFilterDefinition.Settings.Add(new KeyValueSetting
			{
				Name = "EndpointHeaders",
				Value = ReplaceCustomAttributeReferences(attributeMappings, endpoint.HttpHeaders)
			});

			attributeTypeRef.SelectionFilterDefinition.Settings.Add(new KeyValueSetting
			{
				Name = "EndpointBasicAuthUserName",
				Value = ReplaceCustomAttributeReferences(attributeMappings, endpoint.BasicAuthUsername)
			});

			attributeTypeRef.SelectionFilterDefinition.Settings.Add(new KeyValueSetting
			{
				Name = "EndpointBasicAuthPassword",
				Value = ReplaceCustomAttributeReferences(attributeMappings, endpoint.BasicAuthPassword)
			});

			attributeTypeRef.ChangingEventHandlerDefinition = new AttributeChangingEventHandlerDefinition
			{
				Implementation = "ExternalSystemValuesChangingEventHandler"
			};

			// The handler gets settings only when cascading children are listed.
			attributeTypeRef.ChangingEventHandlerDefinition.Settings.Clear();

			// Children are mapped to attribute names and joined with spaces. For example, children
			// "a" and "b" with only a mapped to "A" give "A b".
			if (endpoint.CascadingChildren.IsNotEmpty())
			{
				attributeTypeRef.ChangingEventHandlerDefinition.Settings.Add(new KeyValueSetting
				{
					Name = "CascadingChildren",
					Value = string.Join(" ",
						endpoint.CascadingChildren.Select(c =>
							attributeMappings.ContainsKey(c) ? attributeMappings[c] : c))
				});
			}
		}

		/// <summary>
		/// Returns false when the method is of the wrong type, the "ExternalSystems" facet type is
		/// missing, the ID is blank, item type creation fails, or the package does not load. Any
		/// exception is logged and also yields false.
		/// </summary>
		public override bool Configure(IContext context, IEntity entity)
		{
			try
			{
				if (context.Method is not FrameworkServices.Configuration.Method.Method method)
					return false;

				if (!context.RuleSet.FacetTypes.TryGetValue("ExternalSystems", out FacetType? externalSystemFacetType))
					return false;

				string externalSystemId = StorageUtility.GetAttributeValue<string>(entity, "AT_ID",
					CultureInfo.InvariantCulture);

				if (string.IsNullOrWhiteSpace(externalSystemId))
					return false;

				// The item type name is the upper-cased ID; for example, "abc-1" gives
				// "EXTERNAL_SYSTEM_ABC-1". The element type's last argument strips hyphens from
				// the ID before pascal-casing it.
				ItemType? itemType = CustomizationUtility.CreateItemType(this, context,
					$"EXTERNAL_SYSTEM_{externalSystemId.ToUpperInvariant()}", "OTX_EXTERNAL_SYSTEM_SYEX_BASE",
					CustomizationUtility.GetNames(this, entity), CustomizationUtility.GetDescriptions(this, entity),
					false, true, true);

				if (itemType is null)
					return false;

				_ = CustomizationUtility.CreateElementType(this, context,
					$"ExternalSystem{externalSystemId.ToPascalCase()}", CustomizationUtility.GetNames(this, entity),
					CustomizationUtility.GetDescriptions(this, entity), itemType.Name, ElementMappingType.Item,
					externalSystemFacetType, $"customExternalSystem{externalSystemId.Replace("-", string.Empty).ToPascalCase()}");

				// These two refs are added before the package is loaded, so they stay on the item
				// type even when LoadPackage then returns false.
				if (!itemType.AttributeTypeRefs.TryGetValue(CONFIG_FILE_PATH_FIRST_LINK, out AttributeTypeRef? firstLink))
				{
					firstLink = new AttributeTypeRef
					{
						Key = CONFIG_FILE_PATH_FIRST_LINK
					};
					itemType.LocalOrderedAttributeTypes.Add(firstLink);
				}

				if (!itemType.AttributeTypeRefs.TryGetValue(CONFIG_FILE_PATH_LAST_UNLINK, out AttributeTypeRef? lastUnlink))
				{
					lastUnlink = new AttributeTypeRef
					{
						Key = CONFIG_FILE_PATH_LAST_UNLINK
					};
					itemType.LocalOrderedAttributeTypes.Add(lastUnlink);
				}

				// Both "Detail" lookups must succeed; an exception here is caught below and makes
				// Configure return false.
				ContentDefinition? detailContentDefinition =
					context.Views.ViewDefinitions["Detail"].ContentDefinitions["Detail"];

				// Exclude filters hide the base request settings and converter file groups for
				// this item type.
				detailContentDefinition.GroupRefs["RequestBaseSettings"].Filters.Add(new Filter
				{
					Mode = FilterMode.Exclude,
					Key = itemType.Name
				});

				detailContentDefinition.GroupRefs["ConverterFiles"].Filters.Add(new Filter
				{
					Mode = FilterMode.Exclude,
					Key = itemType.Name
				});

				// The manifest is processed before the files, so attributeMappings is complete
				// when file contents are rewritten. Each package folder feeds one attribute.
				return LoadPackage(context, entity, (pkg, manifest) =>
				{
					Dictionary<string, string> attributeMappings = ProcessManifest(context, method,
						externalSystemFacetType, itemType, detailContentDefinition, manifest);

					ProcessFilesToAttributeDefault(context, GetFiles(pkg, "link"), itemType,
						CONFIG_FILE_PATH_LINK, attributeMappings);

					ProcessFilesToAttributeDefault(context, GetFiles(pkg, "update"), itemType,
						CONFIG_FILE_PATH_UPDATE, attributeMappings);

					ProcessFilesToAttributeDefault(context, GetFiles(pkg, "unlink"), itemType,
						CONFIG_FILE_PATH_UNLINK, attributeMappings);

					ProcessFilesToAttributeDefault(context, GetFiles(pkg, "first-link"), itemType,
						CONFIG_FILE_PATH_FIRST_LINK, attributeMappings);

					ProcessFilesToAttributeDefault(context, GetFiles(pkg, "last-unlink"), itemType,
						CONFIG_FILE_PATH_LAST_UNLINK, attributeMappings);

					// Called again after the file defaults have been added to the item type.
					itemType.AfterSerialization(method);
				});
			}
			catch (Exception ex)
			{
				LoggingUtility.LogException(ex);
				return false;
			}
		}

		/// <summary>
		/// Each CreateAttribute overload passes the manifest item's names, descriptions, tooltips,
		/// language independence and API name to CustomizationUtility with a fixed data type. Only
		/// the text kinds pass a maximum length.
		/// </summary>
		private AttributeType CreateAttribute(IContext context, string type, ExternalSystemTypes.SingleLineText singleLineText)
		{
			return CustomizationUtility.CreateAttribute(this, context, type, singleLineText.Strings.GetNames(context),
				singleLineText.Strings.GetDescriptions(context),
				singleLineText.Strings.GetToolTips(context), null,
				singleLineText.LanguageIndependent,
				AttributeDataType.SingleLineText, singleLineText.MaxTextLength, null, null,
				singleLineText.ApiName);
		}

		private AttributeType CreateAttribute(IContext context, string type, ExternalSystemTypes.MultiLineText multiLineText)
		{
			return CustomizationUtility.CreateAttribute(this, context, type, multiLineText.Strings.GetNames(context),
				multiLineText.Strings.GetDescriptions(context),
				multiLineText.Strings.GetToolTips(context), null,
				multiLineText.LanguageIndependent,
				AttributeDataType.MultiLineText, multiLineText.MaxTextLength, null, null,
				multiLineText.ApiName);
		}

		private AttributeType CreateAttribute(IContext context, string type, ExternalSystemTypes.Html html)
		{
			return CustomizationUtility.CreateAttribute(this, context, type, html.Strings.GetNames(context),
				html.Strings.GetDescriptions(context),
				html.Strings.GetToolTips(context), null,
				html.LanguageIndependent,
				AttributeDataType.Html, html.MaxTextLength, null, null,
				html.ApiName);
		}

		/// <summary>
		/// Selection values are created under the returned attribute's Name, not under the manifest
		/// key.
		/// </summary>
		private AttributeType CreateAttribute(IContext context, string type, ExternalSystemTypes.SelectionValue selectionValue)
		{
			AttributeType attributeType = CustomizationUtility.CreateAttribute(this, context, type, selectionValue.Strings.GetNames(context),
				selectionValue.Strings.GetDescriptions(context),
				selectionValue.Strings.GetToolTips(context), null,
				selectionValue.LanguageIndependent,
				AttributeDataType.SelectionValue, null, null, null, selectionValue.ApiName);

			CreateSelectionValues(context, attributeType.Name, selectionValue);

			return attributeType;
		}

		private AttributeType CreateAttribute(IContext context, string type, ExternalSystemTypes.MultiSelectionValue multiSelectionValue)
		{
			AttributeType attributeType = CustomizationUtility.CreateAttribute(this, context, type, multiSelectionValue.Strings.GetNames(context),
				multiSelectionValue.Strings.GetDescriptions(context),
				multiSelectionValue.Strings.GetToolTips(context), null,
				multiSelectionValue.LanguageIndependent,
				AttributeDataType.MultiSelectionValue, null, null, null, multiSelectionValue.ApiName);

			CreateSelectionValues(context, attributeType.Name, multiSelectionValue);

			return attributeType;
		}

		/// <summary>
		/// Notes become multi-line text attributes with no maximum length.
		/// </summary>
		private AttributeType CreateAttribute(IContext context, string type, ExternalSystemTypes.Note note)
		{
			return CustomizationUtility.CreateAttribute(this, context, type, note.Strings.GetNames(context),
				note.Strings.GetDescriptions(context),
				note.Strings.GetToolTips(context), null,
				note.LanguageIndependent,
				AttributeDataType.MultiLineText, null, null, null, note.ApiName);
		}

		private AttributeType CreateAttribute(IContext context, string type, ExternalSystemTypes.MaskedText maskedText)
		{
			return CustomizationUtility.CreateAttribute(this, context, type, maskedText.Strings.GetNames(context),
				maskedText.Strings.GetDescriptions(context),
				maskedText.Strings.GetToolTips(context), null,
				maskedText.LanguageIndependent,
				AttributeDataType.MaskedText, null, null, null, maskedText.ApiName);
		}

		private AttributeType CreateAttribute(IContext context, string type, ExternalSystemTypes.Boolean boolean)
		{
			return CustomizationUtility.CreateAttribute(this, context, type, boolean.Strings.GetNames(context),
				boolean.Strings.GetDescriptions(context),
				boolean.Strings.GetToolTips(context), null,
				boolean.LanguageIndependent,
				AttributeDataType.Boolean, null, null, null, boolean.ApiName);
		}

		/// <summary>
		/// Limits are passed only when their Specified flags are set; otherwise they are null.
		/// </summary>
		private AttributeType CreateAttribute(IContext context, string type, ExternalSystemTypes.Integer integer)
		{
			return CustomizationUtility.CreateAttribute(this, context, type, integer.Strings.GetNames(context),
				integer.Strings.GetDescriptions(context),
				integer.Strings.GetToolTips(context), null,
				integer.LanguageIndependent,
				AttributeDataType.Integer, null, integer.LowerLimitSpecified ? integer.LowerLimit : null,
				integer.UpperLimitSpecified ? integer.UpperLimit : null, integer.ApiName);
		}

		/// <summary>
		/// Each option key is prefixed with the selection key; for example, "Color" and "Red" give
		/// "Color_Red".
		/// </summary>
		private void CreateSelectionValues(IContext context, string attributeTypeString,
			ExternalSystemTypes.SelectionValueBase selectionValue)
		{
			foreach (ExternalSystemTypes.SelectionValueBase.Value option in selectionValue.OrderedValues)
			{
				_ = CustomizationUtility.CreateSelectionValue(this, context,
					attributeTypeString, $"{selectionValue.Key}_{option.Key}", option.Strings.GetNames(context),
					option.Strings.GetDescriptions(context), option.ApiName);
			}
		}

		/// <summary>
		/// Returns the entries under the given top folder as (name, text) pairs ordered by name.
		/// Backslashes are normalized and case is ignored, so "LINK\b.xml" matches "link".
		/// Directory entries, which have an empty Name, are dropped, while nested files are kept
		/// under their bare names. The query is deferred, so it must be enumerated while the
		/// archive is open.
		/// </summary>
		private IEnumerable<Tuple<string, string>> GetFiles(ZipArchive zipArchive, string folder)
		{
			try
			{
				return zipArchive.Entries
					.Where(e => e.FullName.Replace("\\", "/")
						.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase) &&
						!string.IsNullOrEmpty(e.Name))
					.OrderBy(f => f.Name)
					.Select(e =>
					{
						using Stream entryStream = e.Open();
						using StreamReader sr = new(entryStream);
						return Tuple.Create(e.Name, sr.ReadToEnd());
					});
			}
			catch (Exception ex)
			{
				LoggingUtility.LogException(ex);
				return Enumerable.Empty<Tuple<string, string>>();
			}
		}

		/// <summary>
		/// Builds one manifest group: it creates an attribute per known item kind, records its
		/// mapping, references it from the item type, and lists it in the group with an item-type
		/// filter. Items of any other kind are skipped.
		/// </summary>
		private void ProcessGroup(IContext context, ItemType itemType, ContentDefinition detailContentDefinition,
			Dictionary<string, string> attributeMappings, ExternalSystemTypes.DetailGroup group)
		{
			List<ValueTuple<ExternalSystemTypes.SelectionValueBase, AttributeTypeRef>> filterItems = new();

			GroupDefinition groupDefinition = CreateGroupDefinition(context, itemType, detailContentDefinition, group);

			foreach (ExternalSystemTypes.DetailItemBase item in group.OrderedItems)
			{
				string attrKey = item.Key;
				AttributeType? attribute = item switch
				{
					ExternalSystemTypes.SingleLineText simpleText => CreateAttribute(context, attrKey, simpleText),
					ExternalSystemTypes.MultiLineText multiText => CreateAttribute(context, attrKey, multiText),
					ExternalSystemTypes.SelectionValue selectionValue =>
						CreateAttribute(context, attrKey, selectionValue),
					ExternalSystemTypes.MultiSelectionValue multiSelection =>
						CreateAttribute(context, attrKey, multiSelection),
					ExternalSystemTypes.Integer integer => CreateAttribute(context, attrKey, integer),
					ExternalSystemTypes.Boolean boolean => CreateAttribute(context, attrKey, boolean),
					ExternalSystemTypes.MaskedText maskedText => CreateAttribute(context, attrKey, maskedText),
					ExternalSystemTypes.Note note => CreateAttribute(context, attrKey, note),
					ExternalSystemTypes.Html html => CreateAttribute(context, attrKey, html),
					_ => null
				};

				if (attribute is null)
					continue;

				// Dictionary.Add throws on a repeated manifest key; Configure catches that and
				// returns false.
				attributeMappings.Add(item.Key, attribute.Name);

				// The reference is created with the manifest key, while the mapping and group item
				// use the created attribute.
				AttributeTypeRef attributeTypeRef =
					CustomizationUtility.CreateAttributeTypeReference(this, context, itemType.Name, attrKey);

				if (item is ExternalSystemTypes.SelectionValueBase selectionValueBase)
				{
					filterItems.Add((selectionValueBase, attributeTypeRef));
				}

				// Group items are reused by attribute key and get the item-type filter only once.
				if (!groupDefinition.Items.TryGetValue(attribute.Key, out GroupItem? groupItem))
				{
					groupItem = new Attribute
					{
						Key = attribute.Key
					};
					groupDefinition.OrderedItems.Add(groupItem);
				}

				if (!groupItem.Filters.Any(f => f.Key == itemType.Name))
					groupItem.Filters.Add(new Filter
					{
						Key = itemType.Name,
						Mode = FilterMode.Any
					});
			}

			// Endpoint filters are applied after the loop, so references to any item of this group
			// or of earlier groups resolve; items of later groups are not mapped yet.
			foreach ((ExternalSystemTypes.SelectionValueBase? selection,
						AttributeTypeRef attributeTypeRef) in filterItems)
				SetSelectionFilter(selection, attributeTypeRef, attributeMappings);
		}

		/// <summary>
		/// Runs every manifest group, refreshes the detail content definition and the item type,
		/// reinitializes the external system detail facet view's data source, and then applies the
		/// attribute defaults. It returns the key-to-attribute-name mapping for the file processing
		/// that follows.
		/// </summary>
		private Dictionary<string, string> ProcessManifest(IContext context, FrameworkServices.Configuration.Method.Method method,
			FacetType externalSystemFacetType, ItemType itemType, ContentDefinition detailContentDefinition,
			ExternalSystemType manifest)
		{
			Dictionary<string, string> attributeMappings = new();

			foreach (ExternalSystemTypes.DetailGroup group in manifest.DetailView.OrderedGroups)
			{
				ProcessGroup(context, itemType, detailContentDefinition, attributeMappings, group);
			}

			detailContentDefinition.AfterDeserialization(context.Views.GroupDefinitions);
			itemType.AfterSerialization(method);

			FacetView externalSystemDetailFacetView = externalSystemFacetType.FacetViews["Detail"];
			externalSystemDetailFacetView.DataSource.Initialize(context, externalSystemDetailFacetView);

			// The defaults are applied after all groups are processed, so references to any
			// manifest attribute can be rewritten.
			ProcessAttributeDefaults(itemType, manifest, attributeMappings);

			itemType.AfterSerialization(method);

			return attributeMappings;
		}

		#endregion Methods
	}
}
