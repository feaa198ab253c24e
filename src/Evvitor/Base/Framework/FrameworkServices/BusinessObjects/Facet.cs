/*
 * Ties a facet type and its rules to the proxies that map repository items and diagrams, and to
 * optional string values stored as attributes on a configuration item. AddMappedElement and
 * RemoveMapping keep two indexes of proxies: one keyed by mapped diagram, and one keyed by mapped
 * item and then by proxy. DiagramMappedElements and ItemMappedElements expose these indexes
 * read-only. Secondary mappings are resolved through the rule set's element types, or lazily
 * through GetSecondaryEntities, which uses GetMappings to pick mappings. Edit permission comes
 * from the user's admin flag or the facet type's role check.
 */
#region Using System references

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using FacetType = Evvitor.Base.Framework.FrameworkServices.Configuration.Rules.FacetType;
using IUserService = Evvitor.Base.Framework.Services.IUserService;
using Evvitor.Base.Framework.Utilities;
using Evvitor;

#endregion

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public sealed class Facet
    {
        #region Fields and Constants

        /// <summary>
        /// Optional holder of the additional values; it stays null when the two-argument
        /// constructor is used, and then both TryGetAdditionalValue and TrySetAdditionalValue
        /// return false.
        /// </summary>
        private readonly IItem _configItem;
        /// <summary>
        /// One proxy per mapped diagram, keyed by the diagram's primary key; a later
        /// AddMappedElement for the same diagram replaces the earlier proxy.
        /// </summary>
        private readonly IDictionary<IPrimaryKey, ProxyBase> _diagramMappedElements = new ThreadsafeDictionary<IPrimaryKey, ProxyBase>();
        /// <summary>
        /// Two-level index: mapped item key, then proxy key, then proxy. This lets several proxies
        /// share one item.
        /// </summary>
        private readonly IDictionary<IPrimaryKey, IDictionary<IPrimaryKey, ProxyBase>> _itemMappedElements = new ThreadsafeDictionary<IPrimaryKey, IDictionary<IPrimaryKey, ProxyBase>>();

        #endregion

        #region Constructors and Initializers

        internal Facet(FacetType type, Rules rules)
        {
            if (type == null)
            {
                // A null type or null rules is rejected before any property is set, so a
                // constructed facet has both.
                throw new ParameterException("type", ".ctor");
            }
            if (rules == null)
            {
                throw new ParameterException("rules", ".ctor");
            }
            Type = type;
            Rules = rules;
            // Storage is read from the rules once, at construction.
            Storage = rules.Storage;
        }
        internal Facet(FacetType type, Rules rules, IItem configItem)
            : this(type, rules)
        {
            this._configItem = configItem;
        }

        #endregion

        #region Public Properties


        public FacetView DefaultFacetView
        {
            get
            {
                return Type.DefaultAtomicFacetView;
            }
        }
        public Rules Rules { get; private set; }
        public IStorage Storage { get; private set; }
        public FacetType Type { get; private set; }
        public Boolean UserCanEdit
        {
            get
            {
                // The user comes from the service locator on every read. The result is not cached,
                // so it follows the current user.
                return CanEdit(ServiceLocator.Current.GetService<IUserService>()?.CurrentUserEntity);
            }
        }
        #endregion

        #region Internal Properties

        internal ReadOnlyDictionary<IPrimaryKey, ProxyBase> DiagramMappedElements
        {
            get
            {
                // ReadOnlyDictionary wraps the live dictionary rather than copying it, so later
                // adds and removals show through an instance already handed out.
                return new ReadOnlyDictionary<IPrimaryKey, ProxyBase>(_diagramMappedElements);
            }
        }
        internal ReadOnlyDictionary<IPrimaryKey, IDictionary<IPrimaryKey, ProxyBase>> ItemMappedElements
        {
            get
            {
                return new ReadOnlyDictionary<IPrimaryKey, IDictionary<IPrimaryKey, ProxyBase>>(_itemMappedElements);
            }
        }

        #endregion

        #region Instance Properties

        
        private String DebuggerDisplay
        {
            get
            {
                // Shown by the DebuggerDisplay attribute on the class, so the debugger lists a
                // facet by its type name.
                return String.Format("{0}", Type.Name);
            }
        }

        #endregion
        #region Static Members

        private static string GetAdditionalValueAttributeType(String key)
        {
            if (String.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            // Only spaces, dashes, dots and slashes are trimmed from the ends. For example, key "
            // -color." becomes "application/x-attribute.additional-value.color". A key of "--"
            // passes the whitespace check and yields the prefix alone.
            return "application/x-attribute.additional-value." + key.Trim(' ', '-', '.', '/');
        }

        #endregion
        #region Public Methods, Operators


        public bool CanEdit(IUser user)
        {
            // Admins skip the role check entirely; all other users depend on the facet type's
            // IsValidByRoles result.
            if (user.IsAdmin())
            {
                return true;
            }

            if (!this.Type.IsValidByRoles(user, true))
            {
                return false;
            }

            return true;
        }

        public ProxyBase GetElementProxy(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException("entity", "GetElementProxy");
            }
            // The proxy is obtained through the rules' context rather than built from this facet.
            return ProxyBase.Get(Rules.Context, entity);
        }

        public IEnumerable<IEntity> GetSecondaryMappedEntities(IEntity entity)
        {
            if (entity == null)
            {
                throw new ParameterException("entity", "GetSecondaryMappedEntities");
            }
            // The element type is looked up as an item first and then as a diagram. If neither
            // lookup matches, the method returns an empty sequence rather than throwing.
            ElementType elementType = Rules.RuleSet.GetElementType((entity as IItem));
            if (elementType == null)
            {
                elementType = Rules.RuleSet.GetElementType((entity as IDiagram));
            }
            if (elementType == null)
            {
                return Enumerable.Empty<IEntity>();
            }
            return elementType.GetSecondaryMappedEntities(entity);
        }


        /// <summary>
        /// Try get an additional value.
        /// </summary>
        /// <param name="key">The key for the additional value</param>
        /// <param name="value">The value</param>
        /// <returns>A boolean indicating if we can and if so store the value in the out parameter</returns>
        public bool TryGetAdditionalValue(string key, out string value)
        {
            // value is cleared first so that it is null on every false return, including the early
            // exit.
            value = null;
            // If no config item or the key is white space there is nothing to get.
            if (this._configItem == null || String.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            string additionalValueAttributeType = GetAdditionalValueAttributeType(key);

            try
            {
                value = this._configItem.GetAttributeValue<string>(additionalValueAttributeType, CultureInfo.InvariantCulture);
                // A missing attribute that reads as null is reported as false, not as success with
                // an empty value.
                return value != null;
            }
            catch (Exception exception)
            {
                // Read errors are logged and turned into false, so callers never see the
                // exception.
                exception.LogException();
                return false;
            }
        }

        /// <summary>
        /// Try set an additional value.
        /// </summary>
        /// <param name="key">The key for the additional value</param>
        /// <param name="value">The value</param>
        /// <returns>A boolean indicating if everything went fine</returns>
        public bool TrySetAdditionalValue(string key, string value)
        {
            // If no config item or the key is white space there is nothing to set.
            if (this._configItem == null || String.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            string attributeType = GetAdditionalValueAttributeType(key);
            
            try
            {
                // value is passed through unchecked, so a null value is handed to
                // SetAttributeValue as is.
                this._configItem.SetAttributeValue(attributeType, CultureInfo.InvariantCulture, value);
                return true;
            }
            catch (Exception exception)
            {
                exception.LogException();
                return false;
            }
        }
        #endregion

        #region Internal Methods

        internal void AddMappedElement(ProxyBase element)
        {
            if (element == null)
            {
                throw new ParameterException("element", "AddMappedElement");
            }
            // A proxy can be mapped to a diagram, an item, both or neither, and it is indexed
            // under each mapping it has.
            IDiagram mappedDiagram = element.GetMappedDiagram();
            if (mappedDiagram != null)
            {
                _diagramMappedElements[mappedDiagram.PrimaryKey] = element;
            }
            IItem mappedItem = element.GetMappedItem();
            if (mappedItem != null)
            {
                // Note that multiple items might be mapped to a single diagram.
                // Note that multiple proxies might be created for a single item mapped to a diagram.
                _itemMappedElements.GetOrAdd(mappedItem.PrimaryKey, key => new ThreadsafeDictionary<IPrimaryKey, ProxyBase>()).GetOrAdd(element.PrimaryKey, element);
            }
        }
        /// <summary>
        /// Get the repository entities that are mapped to the entity through a secondary mapping.
        /// </summary>
        internal void GetSecondaryEntities(ElementType elementType, IEntity primaryEntity, out Lazy<IList<IEntity>> secondaryEntities)
        {
            // Nothing below runs until the Lazy's Value is first read; primaryEntity and
            // elementType are captured for that moment.
            secondaryEntities = new Lazy<IList<IEntity>>(
            () =>
            {
                var retVal = new List<IEntity>();

                ElementMapping diagramMapping, itemMapping;
                GetMappings(elementType, out diagramMapping, out itemMapping);

                // primaryEntity is cast according to the primary mapping type, so it must be a
                // diagram for Diagram mappings and an item for Item mappings. Any other type
                // yields an empty list.
                switch (elementType.PrimaryMapping.Type)
                {
                    case ElementMappingType.Diagram:
                        {
                            IDiagram diagram = (IDiagram)primaryEntity;

                            if (itemMapping != null)
                            {
                                var linkedItems = diagram.GetLinkedItems(itemMapping.EntityTypeString);
                                if (linkedItems.IsNotEmpty())
                                {
                                    // Only the first linked item is taken, so the list holds at
                                    // most one entity.
                                    IItem linkedItem = linkedItems.First();
                                    retVal.Add(linkedItem);
                                }
                            }
                        }
                        break;
                    case ElementMappingType.Item:
                        {
                            IItem item = (IItem)primaryEntity;

                            if (diagramMapping != null)
                            {
                                var linkedDiagrams = item.GetLinkedDiagrams(diagramMapping.EntityTypeString);
                                if (linkedDiagrams.IsNotEmpty())
                                {
                                    // Likewise, only the first linked diagram is kept.
                                    IDiagram linkedDiagram = linkedDiagrams.First();
                                    retVal.Add(linkedDiagram);
                                }
                            }
                        }
                        break;
                }
                return retVal;
            });
        }

        internal void RaiseFacetChanged(FacetChangedEventArgs facetChangedEventArgs)
        {
        }
        internal void RemoveMapping(ProxyBase element)
        {
            if (element == null)
            {
                // Unlike AddMappedElement, a null element is ignored here instead of raising
                // ParameterException.
                return;
            }
            IItem mappedItem = element.GetMappedItem();
            if (mappedItem != null)
            {
                // Entries are looked up under the mapped item's and diagram's keys, as
                // AddMappedElement stores them.
                IDictionary<IPrimaryKey, ProxyBase> proxies;
                if (_itemMappedElements.TryGetValue(mappedItem.PrimaryKey, out proxies))
                {
                    // Only the proxy's entry is removed; the per-item dictionary stays in
                    // _itemMappedElements even when it becomes empty.
                    proxies.Remove(element.PrimaryKey);
                }
            }
            IDiagram mappedDiagram = element.GetMappedDiagram();
            if (mappedDiagram != null)
            {
                // The entry is removed by diagram key, so whichever proxy is currently stored for
                // that diagram is dropped.
                _diagramMappedElements.Remove(mappedDiagram.PrimaryKey);
            }
        }

        #endregion

        #region Private Methods

        private void GetMappings(ElementType elementType, out ElementMapping diagramMapping, out ElementMapping itemMapping)
        {
            diagramMapping = null;
            itemMapping = null;
            // The first mapping of each kind in OrderedMappings wins. For example, with [Item A,
            // Diagram B, Item C], itemMapping is A and diagramMapping is B. Kinds with no mapping
            // stay null.
            foreach (ElementMapping mapping in elementType.OrderedMappings)
            {
                switch (mapping.Type)
                {
                    case ElementMappingType.Diagram:
                        {
                            if (diagramMapping == null)
                            {
                                diagramMapping = mapping;
                            }
                        }
                        break;
                    case ElementMappingType.Item:
                        {
                            if (itemMapping == null)
                            {
                                itemMapping = mapping;
                            }
                        }
                        break;
                }
            }
        }
        #endregion
    }
}
