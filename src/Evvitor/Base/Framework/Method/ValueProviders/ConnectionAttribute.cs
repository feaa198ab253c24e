/*
 * Returns read-only text for the first connection of an item or shape whose type is in a
 * configured set, formatted with a configured format string. For items, source items are searched
 * before target items. For shapes, source shapes are searched before target shapes, and a shape
 * matches on its own type or its item's type. Null means nothing matched or the entity is neither
 * an item nor a shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Method.ValueProviders
{
    internal class ConnectionAttribute : IAttributeValueProvider
    {
        private readonly HashSet<string>? _connectionTypes;
        private readonly string _formatString;

        public ConnectionAttribute(ProviderSetting<IAttributeValueProvider> settings)
        {
            // A missing or blank FormatString becomes an empty string. ConnectionTypes is split
            // into a set and stays null when it is not configured.
            this._formatString = settings.TryGetValue("FormatString", out var setting) && !string.IsNullOrWhiteSpace(setting.Value) ? setting.Value : string.Empty;
            this._connectionTypes = settings.TryGetValue("ConnectionTypes", out setting) ? setting.SplitValueToHashSet() : null;
        }

        public bool CanWrite(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            return false;
        }

        public object? GetValue(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            if(entity is IItem item)
            {
                // An empty type set accepts the first connection found. Because sources come
                // first, a matching source item wins over a matching target item.
                var relation = item.GetSourceItems().Concat(item.GetTargetItems()).FirstOrDefault(c => this._connectionTypes.IsEmpty() || this._connectionTypes.Contains(c.Type));

                if(relation == null)
                {
                    return null;
                }

                return relation.Format(this._formatString, context);
            }

            if(entity is IShape shape)
            {
                // For shapes the set is checked against both the shape's type and its item's type,
                // and the matched shape's item is what gets formatted.
                var relation = shape.GetSourceShapes().Concat(shape.GetTargetShapes()).FirstOrDefault(c => this._connectionTypes.IsEmpty() || this._connectionTypes.Contains(c.Type) || this._connectionTypes.Contains(c.Item.Type));

                if(relation == null)
                {
                    return null;
                }

                return relation.Item.Format(this._formatString, context);
            }

            return null;
        }

        public bool IsEmpty(IContext context, IEntity entity, CultureInfo culture, string type)
        {
            // IsEmpty evaluates GetValue and lets the attribute type's emptiness rule decide when
            // the method knows the type; otherwise only null counts as empty.
            if(!MethodHelper.TryGetAttributeType(context.Method, type, out var attributeType))
            {
                return this.GetValue(context, entity, culture, type) == null;
            }

            return attributeType.IsEmpty(this.GetValue(context, entity, culture, type));
        }

        public IEnumerable<IStorable> SetValue(IContext context, IEntity entity, CultureInfo culture, string type, object? value)
        {
            throw new NotSupportedException();
        }
    }
}
