/*
 * Decides whether a diagram, item or shape passes a filter loaded from XML. An entity passes only
 * if it passes three checks in turn: its type name, every attribute filter combined by the chosen
 * aggregation, and the symbol filters applied to the shapes it holds. The XML serializer reads and
 * writes the filter lists through array properties that wrap the List properties. The class name
 * is resolved lazily from ClassString and cached until ClassString is set again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvitor.Base.Framework.Utilities;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Globalization;

namespace Evvitor.Base.Framework.FrameworkServices.Utilities
{
    [XmlRoot("entityFilter")]
    public partial class EntityFilterProvider : IEntityFilterProvider
    {
        /// <summary>
        /// Holds the type resolved from _classString; null means "not yet resolved" and is cleared
        /// whenever ClassString is assigned.
        /// </summary>
        private Type _class = null;
        private string _classString = null;
        public EntityFilterProvider()
        {
            _class = null;
            _classString = null;
            this.AttributeFilters = new List<AttributeFilter>();
            this.SymbolFilters = new List<SymbolFilter>();
            // And matches the DefaultValue on FilterAggregation, so the XML serializer does not
            // write the attribute when it still has this value.
            this.FilterAggregation = EntityFilterProvider.FilterAggregationEnum.And;
        }

        [XmlIgnore]
        public List<AttributeFilter> AttributeFilters { get; set; }
        [XmlIgnore]
        public Type Class
        {
            get
            {
                // When ClassString cannot be resolved, _class stays null, so every later read runs
                // the lookup again.
                if (_class == null && !string.IsNullOrWhiteSpace(this.ClassString))
                {
                    EvaluateClassString();
                }
                return _class;
            }
        }
        [XmlAttribute("class")]
        [DefaultValue(null)]
        public string ClassString
        {
            get
            {
                return _classString;
            }
            set
            {
                _classString = value;
                // Clears the cache so the next Class read resolves the new name instead of
                // returning the type for the old one.
                _class = null;
            }
        }
        [XmlAttribute("filterAggregation")]
        [DefaultValue(FilterAggregationEnum.And)]
        public FilterAggregationEnum FilterAggregation { get; set; }
        [XmlArray("attributeFilters")]
        [XmlArrayItem("attributeFilter")]
        public AttributeFilter[] SerializableAttributeFilters
        {
            get
            {
                // Returns a snapshot; writing into the returned array does not change
                // AttributeFilters.
                return this.AttributeFilters.ToArray();
            }
            set
            {
                // The serializer assigns the whole array, which replaces the list instead of
                // adding to it.
                this.AttributeFilters = value.ToList();
            }
        }
        [XmlArray("symbolFilters")]
        [XmlArrayItem("symbolFilter")]
        public SymbolFilter[] SerializableSymbolFilters
        {
            get
            {
                return this.SymbolFilters.ToArray();
            }
            set
            {
                this.SymbolFilters = value.ToList();
            }
        }
        [XmlIgnore]
        public List<SymbolFilter> SymbolFilters { get; set; }
        [XmlIgnore]
        public string Type
        {
            get
            {
                return this.TypeString;
            }
        }
        [XmlAttribute("entityType")]
        [DefaultValue(null)]
        public string TypeString { get; set; }

        /// <summary>
        /// A null culture and null container are passed on to each attribute filter unchanged.
        /// </summary>
        public bool IsMatch(IEntity entity)
        {
            return this.IsMatch(entity, null, null);
        }

        public bool IsMatch(IEntity entity, CultureInfo culture)
        {
            return this.IsMatch(entity, culture, null);
        }

        public bool IsMatch(IEntity entity, CultureInfo culture, IEntity containerEntity)
        {
            if (entity == null)
                return false;

            // The checks run from cheapest to costliest, and the first one that fails returns
            // false without running the others.
            if (!IsTypeMatch(entity))
                return false;

            if (!IsAttributeMatch(entity, culture, containerEntity))
                return false;

            if (!IsSymbolTypeMatch(entity))
                return false;

            return true;
        }

        private bool IsAttributeMatch(IEntity entity, CultureInfo culture, IEntity containerEntity)
        {
            // With no attribute filters the check passes whatever the aggregation is.
            if (this.AttributeFilters.Count > 0)
            {
                var xorSucceededOnce = false;
                // The switch picks how each filter result is folded into attributeFilterMatch, and
                // the loop below applies it.
                Action<bool> AccumulateAttributeFilterResult = null;
                var attributeFilterMatch = false;
                switch (this.FilterAggregation)
                {
                    case FilterAggregationEnum.And:
                    default:
                        attributeFilterMatch = true;
                        // succeed if all matches
                        AccumulateAttributeFilterResult = (value) => { attributeFilterMatch &= value; };
                        break;
                    case FilterAggregationEnum.Or:
                        attributeFilterMatch = false;
                        // succeed if at least one matches
                        AccumulateAttributeFilterResult = (value) => { attributeFilterMatch |= value; };
                        break;
                    case FilterAggregationEnum.Xor:
                        attributeFilterMatch = false;
                        // succeed if at least one matches and all the following does not match (first match is OK)
                        AccumulateAttributeFilterResult = (value) =>
                        {
                            // The closure keeps xorSucceededOnce from one call to the next, so the
                            // result depends on both the results and the order of the filters;
                            // with a single filter the result equals that filter's result.
                            attributeFilterMatch ^= value;
                            if (attributeFilterMatch && xorSucceededOnce)
                                attributeFilterMatch = false;
                            else if (attributeFilterMatch && !xorSucceededOnce)
                                xorSucceededOnce = true;
                        };
                        break;
                }
                // Every filter is evaluated, even after an And result is already false or an Or
                // result is already true.
                foreach (var attributeFilter in this.AttributeFilters)
                {
                    AccumulateAttributeFilterResult(attributeFilter.IsMatch(entity, culture, containerEntity));
                }

                if (!attributeFilterMatch)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Resolves ClassString to an entity interface by its short name (IDiagram, IItem, ...),
        /// else to a type by its assembly-qualified name; unresolved leaves the cache null.
        /// </summary>
        private void EvaluateClassString()
        {
            _class = MethodHelper.GetEntityTypeFromName(this.ClassString) ?? System.Type.GetType(this.ClassString, false);
        }

        private bool IsClassMatch(IEntity entity)
        {
            return true;
        }

        private bool IsSymbolTypeMatch(IEntity entity)
        {
            if (this.SymbolFilters.Count > 0)
            {
                bool? resultValue = null;
                var resultSetted = false;
                var atLeastOneInclude = false;
                // shape list for check
                var shapesToCheck = System.Linq.Enumerable.Empty<IShape>();

                // Only the shapes of items linked to the diagram are collected; any other entity
                // kind leaves the list empty.
                if (entity is IDiagram)
                {
                    var shapes = new List<IShape>();
                    var diagram = entity as IDiagram;
                    foreach (var item in diagram.GetLinkedItems())
                    {
                        shapes.AddRange(item.GetShapes());
                    }
                    shapesToCheck = shapes;
                }

                else if (entity is IItem)
                {
                    var item = entity as IItem;
                    shapesToCheck = item.GetShapes();
                }

                else if (entity is IShape)
                {
                    shapesToCheck = (entity as IShape).YieldThis();
                }

                // Filters are tried in list order, and the first filter that matches any shape
                // decides: Include passes and Exclude fails. Example: [Exclude A, Include B] on
                // shapes {A, B} fails because the Exclude filter comes first.
                foreach (var symbolFilter in this.SymbolFilters)
                {
                    if (symbolFilter.FilterMode == SymbolFilter.FilterModeEnum.Include)
                        atLeastOneInclude = true;

                    foreach (var shape in shapesToCheck)
                    {
                        var result = symbolFilter.IsMatch(shape);

                        /*
                         * check for exclude: 1 shape is excluded, all have to be not excluded
                         * check for include: 1 shape is included, all have to be not included
                         */
                        if (result)
                        {
                            if (symbolFilter.FilterMode == SymbolFilter.FilterModeEnum.Include)
                            {
                                resultValue = true;
                                break;
                            }
                            else
                            {
                                resultValue = false;
                                break;
                            }
                        }
                    }
                    // break on first sign for exclude or includeTypes
                    if (resultValue != null)
                        break;
                }
                // No filter matched any shape, so the entity fails if any Include filter was
                // present and passes if only Exclude filters were present. An entity with no
                // shapes ends here too.
                if (resultValue == null)
                {
                    if (atLeastOneInclude)
                        resultValue = false;
                    else
                        resultValue = true;
                }

                if (!resultValue.Value)
                    return false;
            }
            return true;
        }

        private bool IsTypeMatch(IEntity entity)
        {
            string entityType = null;
            if (entity is IDiagram)
            {
                // A custom type, when set, takes priority over the entity's own Type.
                entityType = StorageUtility.GetCustomType((IDiagram)entity);
                if (string.IsNullOrEmpty(entityType))
                    entityType = ((IDiagram)entity).Type;
            }
            else if (entity is IItem)
            {
                entityType = StorageUtility.GetCustomType((IItem)entity);
                if (string.IsNullOrEmpty(entityType))
                    entityType = ((IItem)entity).Type;
            }
            else if (entity is IShape)
            {
                entityType = ShapeUtility.GetCustomType((IShape)entity);
                if (string.IsNullOrEmpty(entityType))
                    entityType = ((IShape)entity).Type;
            }

            // A trailing "*" turns the filter into a prefix test; for example, a filter "Task*"
            // accepts "TaskList" and "Task".
            if (entityType != null && this.Type != null && this.Type.EndsWith("*", StringComparison.Ordinal))
                // current type must only match start of given shape type
                return entityType.StartsWith(this.Type.Substring(0, this.Type.Length - 1));
            // default
            return entityType == this.Type;
        }

        public enum FilterAggregationEnum
        {
            And,
            Or,
            Xor
        }
    }
}
