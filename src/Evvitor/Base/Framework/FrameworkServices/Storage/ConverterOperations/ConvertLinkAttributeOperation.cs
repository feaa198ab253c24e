/*
 * Converts older pairs of link and title attributes into a single links-valued attribute. The
 * constructor maps each old link attribute type to its title attribute type, taken from the
 * OldLinks setting or from a default of four pairs, and gives each link type a position used for
 * ordering. Both Run overloads end in SetLinksForEntity. It picks the target attribute types,
 * builds one LinksValue per culture from the old pairs and writes it, then deletes the old link
 * and title attributes it used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Storage;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ConverterOperations
{
    public class ConvertLinkAttributeOperation : CustomOperationBase
    {
        private readonly string _linkAttributeType;
        private readonly Dictionary<string, int> _linkIndexes;
        private Dictionary<string, string> _linkAttributeTypes;
        private OperationSetting _settings;

        public ConvertLinkAttributeOperation(OperationSetting settings)
        {
            _settings = settings;

            var oldLinks = _settings.TryGetValue("OldLinks", out var ast) ? ast.SplitValueToHashSet() : new HashSet<string>(new[] { "AT_EXT_1:AT_TITL1", "AT_EXT_2:AT_TITL2", "AT_EXT_3:AT_TITL3", "AT_LINK:AT_TITL4" });

            // link, title
            _linkAttributeTypes = oldLinks.Select(x => x.Split(':')).ToDictionary(x => x[0], x => x[1]);

            _linkAttributeType = _settings.TryGetValue("NewLinkAttribute", out ast) ? ast.Value : null;

            var linkTypes = _linkAttributeTypes.Keys.ToArray();
            // Each link type gets its position in the key array; with the default pairs this gives
            // AT_EXT_1→0, AT_EXT_2→1, AT_EXT_3→2 and AT_LINK→3, which is the order links are added
            // in.
            _linkIndexes = linkTypes.ToDictionary(v => v, v => Array.IndexOf(linkTypes, v));
        }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            EntityQuery query = new EntityQuery(attributeTypeStringFilter: _linkAttributeTypes.Keys.ToList(), attributeTypeStringFilterMode: SearchArgsFilterMode.Include);
            
            if (!context.Execute(query))
            {
                return false;
            }
            IEnumerable<IEntity> entities = query.SearchResult;

            var method = GetMethod(context);

            if (method == null)
            {
                return false;
            }

            var changed = false;
            foreach (var entity in entities)
            {
                // SetLinksForEntity stands before the OR, so it still runs for every entity after
                // one entity has changed.
                changed = SetLinksForEntity(context, method, entity) || changed;
            }

            return changed;
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (context == null)
            {
                return false;
            }

            return SetLinksForEntity(context.Storage, GetMethod(context.Storage), context);
        }

        private bool SetLinksForEntity(IStorage context, IMethod method, IEntity entity)
        {
            var res = false;

            IEntityType entityType = MethodHelper.FindEntityType(method, entity);
            if (entityType == null)
            {
                return false;
            }

            IEnumerable<IAttributeType> linkAttributeTypes;
            // The target is the configured NewLinkAttribute if the entity type has it as a
            // LinksValue attribute. Otherwise it is ATX_LINKS, whose data type is not checked.
            // Failing both, every LinksValue attribute of the entity type is a target.
            if (!string.IsNullOrWhiteSpace(_linkAttributeType) &&
                entityType.AttributeTypes.TryGetValue(_linkAttributeType, out var requiredLinkAttributeType) &&
                requiredLinkAttributeType.DataType == AttributeDataType.LinksValue)
            {
                // new link attribute type is defined, convert to links auto retrieved by setting in type
                linkAttributeTypes = requiredLinkAttributeType.YieldThis();
            }
            else if (entityType.AttributeTypes.TryGetValue("ATX_LINKS", out var atxLinks))
            {
                // new link attribute type s not defined, convert only for default links attribute type
                linkAttributeTypes = atxLinks.YieldThis();
            }
            else
            {
                linkAttributeTypes = entityType.AttributeTypes.Values.Where(a => a.DataType == AttributeDataType.LinksValue);
            }

            var allLinksAttributes = entity.GetAttributes(_linkAttributeTypes.Keys);
            if (allLinksAttributes.IsEmpty())
            {
                return false;
            }

            var removeAttributes = new List<IPrimaryKey>();
            foreach (IAttributeType linkAttributeType in linkAttributeTypes)
            {
                // A culture-invariant target puts all old attributes into one group keyed by the
                // invariant culture; otherwise one LinksValue is built for each culture found on
                // the old attributes.
                var cultureSplittedLinks = allLinksAttributes.GroupBy(
                    a => linkAttributeType.IsInvariantCulture ? CultureInfo.InvariantCulture : a.Culture);

                foreach (var links in cultureSplittedLinks)
                {
                    var linksValue = new LinksValue();

                    foreach (var linkAttr in links.OrderBy(a => _linkIndexes.GetValue(a.Type)))
                    {
                        // Title is obligatory therefore value should not be empty
                        // Locator is obligatory therefore value should not be empty

                        string locator = $"{linkAttr.Value}";
                        // Blank locators are skipped, and their link attribute is kept. The title
                        // is read from the paired title attribute in the link's culture, and the
                        // locator stands in when there is none: AT_EXT_1 = 'doc1' with no AT_TITL1
                        // gives the link ('doc1', 'doc1').
                        if (!string.IsNullOrWhiteSpace(locator))
                        {
                            var titleattr = entity.GetAttribute(_linkAttributeTypes[linkAttr.Type], linkAttr.Culture);
                            string title = $"{titleattr?.Value ?? locator}";

                            // A link whose title and locator match one already collected in this
                            // group is added only once, but its source attributes are still
                            // deleted.
                            if (!string.IsNullOrEmpty(locator)
                                && !linksValue.Links.Any(l => l.Title.Equals(title) && l.Locator.Equals(locator)))
                            {
                                linksValue.AddLink(title, locator);
                            }

                            removeAttributes.Add(linkAttr.PrimaryKey);

                            if (titleattr != null)
                            {   removeAttributes.Add(titleattr.PrimaryKey); }
                        }
                    }

                    // The value is written even when no locator was usable, so a culture can
                    // receive an empty LinksValue.
                    entity.SetAttributeValue(linkAttributeType.Key, links.Key, linksValue);
                }

                // Set once a target type has been processed, whether or not any link was collected
                // for it.
                res = true;
            }

            // Deletion waits until all target types are done, so every target type builds its
            // links from the same source attributes.
            foreach (IPrimaryKey key in removeAttributes)
            {
                key.Storage.Delete(key);
            }

            return res;
        }
    }
}
