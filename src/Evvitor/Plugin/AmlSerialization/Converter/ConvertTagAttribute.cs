/*
 * Turns a delimited text attribute on an item or diagram into relations to tag items. Run splits
 * the attribute values of all configured cultures into tag names, looks each name up among tag
 * items of type OTX_TAG, creates a new tag through CreateTag when none matches, and records the
 * distinct tags' origin keys on the entity under ATX_FILTER_TAGS after filtering them with
 * SelectValidOriginKeys. The list of known tags is loaded from storage on the first run only and
 * kept on the instance; tags created later are added to it, so later runs on the same instance
 * find them instead of creating them again. Problems found while resolving tags are logged and do
 * not stop the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.RegularExpressions;

namespace Evvitor.Plugin.AmlSerialization.Converter
{
    internal class ConvertTagAttribute : CustomEntityOperationBase
    {
        /// <summary>
        /// Placeholders: {0} tag name from the attribute, {1} and {2} the returned tag's name and
        /// origin key, {3} to {5} the entity's name, type and origin key.
        /// </summary>
        private const string ERROR__INVALID_TAG_CREATION = "ERROR: Failed to create tag for '{0}'. Storage returned tag {1} with origin key '{2}' for entity '{3}' of type '{4}' with origin key '{5}'.";

        private const string ERROR__INVALID_TAG_DETERMINATION =
            "ERROR: Failed to determine tag for '{0}'. Storage returned tag {1} with origin key '{2}' for entity '{3}' of type '{4}' with origin key '{5}'.";

        /// <summary>
        /// Placeholders: {0} and {1} the tag's name and origin key, {2} to {4} the entity's name,
        /// type and origin key.
        /// </summary>
        private const string ERROR__INVALID_TAG_TO_ASSIGN =
            "ERROR: Failed to assign tag '{0}' with origin key '{1}' to entity '{2}' of type '{3}' with origin key '{4}'.";

        /// <summary>
        /// Placeholders: {0} count of keys kept, {1} count of tags offered.
        /// </summary>
        private const string ERROR__REDUCED_NUMBER_OF_TAG_KEYS = "ERROR: Can select only {0} valid origin keys from {1} tags.";

        private const string GROUP__CONVERT_TAG_ATTRIBUTE = "Convert tag attribute";

        private const string INFO__RUN_WITH_EXISTING_TAGS = "INFO: First run of Converter 'ConvertTagAttribute' with existing tags:";

        /// <summary>
        /// Logged when a tag name fails TagNameRegex; the tag is still looked up or created.
        /// </summary>
        private const string WARNING_UNUSUAL_CHARACTER_IN_TAG_NAME = "WARNING: Unusual characters detected in tag '{0}' for entity '{1}' of type '{2}' with origin key '{3}'.";

        private readonly string _attributeType;
        private readonly IContext _context;
        private readonly IEnumerable<CultureInfo> _cultures;
        /// <summary>
        /// Matched as a whole string, so it may be several characters long.
        /// </summary>
        private readonly string _delimiter;
        /// <summary>
        /// Cache of tag items, filled on the first Run that passes the setting checks and extended
        /// with every tag created; shared by all later runs of this instance.
        /// </summary>
        private List<IItem> _tags;
        private bool _firstRun = true;

        public ConvertTagAttribute(IContext context, AmlOperationSetting settings)
        {
            if(settings != null)
            {
                _attributeType = settings.TryGetValue("AttributeType", out var setting) ? setting.Value : null;
                // Falls back to a comma when the setting is missing; with null settings the
                // delimiter stays null and Run stops at its delimiter check.
                _delimiter = settings.TryGetValue("Delimiter", out setting) ? setting.Value : ",";
            }

            _context = context;
            // The invariant culture is appended to the context's data cultures for reading the
            // attribute; CreateTag skips it when writing names.
            _cultures = context.DataCultures.AppendUnique(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Keeps the origin keys of tags that are non-null with a non-blank origin key and logs
        /// each tag it drops. When any are dropped it also logs a summary, for example 2 valid
        /// origin keys from 3 tags.
        /// </summary>
        private static IEnumerable<string> SelectValidOriginKeys(IEntity entity, ConverterOptions options, List<IItem> matchingTags)
        {
            var validOriginKeys = new List<string>();
            foreach(var tag in matchingTags)
            {
                if(tag != null && tag.OriginKey != null && !string.IsNullOrWhiteSpace(tag.OriginKey))
                {
                    validOriginKeys.Add(tag.OriginKey);
                }
                else if(options != null)
                {
                    options.EventLog?.LogInformation(0, GROUP__CONVERT_TAG_ATTRIBUTE + ". " + ERROR__INVALID_TAG_TO_ASSIGN, tag != null ? tag.TryGetDebuggingName(true) : "[missing]",
                        tag != null && tag.OriginKey != null ? tag.OriginKey : "[missing]", entity.TryGetDebuggingName(true),
                        entity.GetEntityTypeDebuggingName() + "/" + entity.Type, entity.OriginKey);
                }
            }

            if(matchingTags.Count > validOriginKeys.Count && options != null)
            {
                options.EventLog?.LogInformation(0, GROUP__CONVERT_TAG_ATTRIBUTE + ". " + ERROR__REDUCED_NUMBER_OF_TAG_KEYS, validOriginKeys.Count, matchingTags.Count);
            }

            return validOriginKeys;
        }

        public override bool Run(IEntity entity, ConverterOptions options)
        {
            if(!(entity is IItem) && !(entity is IDiagram))
            {
                return false;
            }

            var storage = entity.Storage;
            // Only the presence of a method is checked; its value is not used further.
            var method = storage.GetFromApplicationLayerStorage(als => als.Context.Method);
            if(method == null)
            {
                storage.GetEventLog().LogWarning(0, $"{GROUP__CONVERT_TAG_ATTRIBUTE}. No Method found in storage!");
                return false;
            }

            // Attribute type and delimiter are both required; without either the run logs an error
            // when options are given and reports no change.
            if(string.IsNullOrWhiteSpace(_attributeType))
            {
                if(options != null)
                {
                    options.EventLog?.LogError(0, GROUP__CONVERT_TAG_ATTRIBUTE + ". Property 'AttributeType' not specified!");
                }

                return false;
            }

            if(string.IsNullOrWhiteSpace(_delimiter))
            {
                if(options != null)
                {
                    options.EventLog?.LogError(0, GROUP__CONVERT_TAG_ATTRIBUTE + ". Property 'Delimiter' not specified!");
                }

                return false;
            }

            // The cache is loaded here, after the checks, so every path that reaches the lookups
            // below has a non-null list. Only tags visible with show and open permission are
            // loaded.
            if(_firstRun)
            {
                _tags = storage.FindEntities<IItem>
                    (null, "OTX_TAG".YieldThis(), null, null, null, null, PermissionType.ShowElement | PermissionType.OpenElement).ToList();
                if(_tags.IsNotEmpty())
                {
                    options?.EventLog?.LogInformation(0, "{InfoMessage} {Tags}", INFO__RUN_WITH_EXISTING_TAGS,
                        string.Join(", ", _tags.Select<IItem, string>(t => $"{t.GetType()}: {t.Type}: {t.OriginKey} ({t.PrimaryKey.ToKeyString()})")));
                }

                _firstRun = false;
            }

            var canAssignTag = false;

            var values = entity.GetAttributes(_attributeType.YieldThis(), _cultures);
            // Values from several cultures are joined with the delimiter. With the default comma delimiter,
            // "a,b" and "b" give "a,b,b", which becomes the tokens a, b, b; the duplicate is
            // found again and skipped later.
            var tagNames = string.Join(_delimiter, values.Select(t => t.Value.ToString()));
            // No attribute value in any culture means there is nothing to assign.
            if(string.IsNullOrWhiteSpace(tagNames))
            {
                return false;
            }

            // RemoveEmptyEntries drops the empty piece between adjacent delimiters, as in "a,,b",
            // but pieces made only of spaces survive and are skipped after trimming.
            var tagNameArray = tagNames.Split(new[] { _delimiter }, StringSplitOptions.RemoveEmptyEntries);
            if(tagNameArray.Length == 0)
            {
                return false;
            }

            var regex = new TagNameRegex();

            var validTags = new List<IItem>();

            var defaultDataCulture = _context?.DefaultDataCulture;
            foreach(var tagToken in tagNameArray)
            {
                var tagName = tagToken.Trim();
                if(string.IsNullOrWhiteSpace(tagName))
                {
                    continue;
                }

                // Check syntax
                var match = regex.Match(tagName);
                // A failed syntax check only warns; the name is still resolved and assigned.
                if(!match.Success)
                {
                    options?.EventLog?.LogInformation(0, GROUP__CONVERT_TAG_ATTRIBUTE + ". " + WARNING_UNUSUAL_CHARACTER_IN_TAG_NAME, tagName, entity.TryGetDebuggingName(true),
                        entity.GetEntityTypeDebuggingName() + "/" + entity.Type, entity.OriginKey);
                }

                // Check if valid tag 
                var validTag = _tags.FirstOrDefault(t => t.GetAttributeValue<string>("AT_NAME", defaultDataCulture) == tagName);
                // The first search matches AT_NAME in the default data culture exactly and
                // case-sensitively; only when it finds nothing is AT_NAME read with a null culture
                // instead.
                if(validTag == null)
                {
                    validTag = _tags.FirstOrDefault(t => t.GetAttributeValue<string>("AT_NAME", (CultureInfo)null) == tagName);
                }

                if(validTag == null)
                {
                    // A newly created tag joins the cache below, so a repeated name later in this
                    // or a later run resolves to it instead of creating another.
                    validTag = CreateTag(storage, tagName);
                    // A blank name on the new tag is logged as a failed creation, but the tag is
                    // still cached and used.
                    if(string.IsNullOrWhiteSpace(validTag.TryGetDebuggingName(true)))
                    {
                        options?.EventLog?.LogInformation(0, GROUP__CONVERT_TAG_ATTRIBUTE + ". " + ERROR__INVALID_TAG_CREATION, tagName,
                            validTag != null ? validTag.TryGetDebuggingName(true) : "[missing]",
                            validTag != null && validTag.OriginKey != null ? validTag.OriginKey : "[missing]", entity.TryGetDebuggingName(true),
                            entity.GetEntityTypeDebuggingName() + "/" + entity.Type, entity.OriginKey);
                    }

                    _tags.Add(validTag);
                }
                else if(string.IsNullOrWhiteSpace(validTag.TryGetDebuggingName(true)))
                {
                    // An existing tag with a blank name is logged but still used.
                    options?.EventLog?.LogInformation(0, GROUP__CONVERT_TAG_ATTRIBUTE + ". " + ERROR__INVALID_TAG_DETERMINATION, tagName,
                        validTag != null ? validTag.TryGetDebuggingName(true) : "[missing]",
                        validTag != null && validTag.OriginKey != null ? validTag.OriginKey : "[missing]", entity.TryGetDebuggingName(true),
                        entity.GetEntityTypeDebuggingName() + "/" + entity.Type, entity.OriginKey);
                }

                // Store valid tag
                if(validTag != null && !validTags.Contains(validTag))
                {
                    // Repeated names resolve to the same cached tag, so the Contains check keeps
                    // each tag once; for tokens a, b, b only two tags are collected.
                    validTags.Add(validTag);
                    // Set as soon as one tag is collected, so the result can be true even when no
                    // origin key survives the filter below.
                    canAssignTag = true;
                }
            }

            // Set OriginKeys as related context.
            // If valid Items found assign Tags to entity
            if(validTags.Count > 0)
            {
                var finalValidTagKeys = SelectValidOriginKeys(entity, options, validTags).ToArray();
                if(finalValidTagKeys.IsNotEmpty())
                {
                    // The relation is set only when at least one key is valid; with none, no call
                    // is made and the entity is left as it was.
                    RelatedEntitiesContext.SetOriginKeys(entity, "ATX_FILTER_TAGS", finalValidTagKeys, null);
                }
            }

            return canAssignTag;
        }

        /// <summary>
        /// Creates a transient OBJ item with an origin key, types it as OTX_TAG, sets its AT_NAME
        /// to the given name and stores it with its dependencies. The null check covers the result
        /// of creating the item with its origin key.
        /// </summary>
        private IItem CreateTag(IStorage storage, string name)
        {
            // Create new tag
            var tag = storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();
            if(tag == null)
            {
                return null;
            }

            tag.Type = "OTX_TAG";

            foreach(var cult in _cultures)
            {
                // The invariant culture is skipped, so the name is written only for the context's
                // data cultures.
                if(cult != CultureInfo.InvariantCulture)
                {
                    tag.SetAttributeValue("AT_NAME", cult, name);
                }
            }

            // Stored here, before Run records the tag's origin key on the entity.
            storage.StoreWithDependencies(tag.YieldThis());

            return tag;
        }
    }
}
