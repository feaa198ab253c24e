/*
 * Captures a before-and-after snapshot of a change: the old and new proxy, context token, culture
 * and, per group item, a facet view property with an optional captured value. Callers fill the two
 * maps through AddOldProperty and AddNewProperty, then read values back through GetOldValue and
 * GetNewValue. When no value was captured, those two methods read the property live from the
 * matching proxy and token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects
{
    public class ChangeInformation {

        /// <summary>
        /// Null property maps are replaced with empty ones keyed case-insensitively on
        /// GroupItem.Key, so items keyed "Name" and "NAME" collide; maps passed in keep whatever
        /// comparer they were built with.
        /// </summary>
        public ChangeInformation(ProxyBase oldProxy, Dictionary<GroupItem, (FacetViewProperty property, object value)> oldProperties, ContextToken oldToken, ProxyBase newProxy, Dictionary<GroupItem, (FacetViewProperty property, object value)> newProperties, ContextToken newToken, CultureInfo culture)
        {
            this.OldProxy = oldProxy;
            this.OldProperties = oldProperties ?? new Dictionary<GroupItem, (FacetViewProperty property, object value)>(GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase));
            this.OldToken = oldToken;
            this.NewProxy = newProxy;
            this.NewProperties = newProperties ?? new Dictionary<GroupItem, (FacetViewProperty property, object value)>(GenericEqualityComparer<GroupItem>.Create(g => g.Key, StringComparison.OrdinalIgnoreCase));
            this.NewToken = newToken;
            this.Culture = culture;
        }

        public CultureInfo Culture { get; private set; }
        public Dictionary<GroupItem, (FacetViewProperty property, object value)> NewProperties { get; private set; }
        /// <summary>
        /// This is the only publicly settable member, and changing it changes what GetNewValue
        /// reads for entries stored with a null value.
        /// </summary>
        public ProxyBase NewProxy { get; set; }
        public bool IsValid => OldProxy != null && OldProperties != null && OldToken != null && NewProxy != null && NewProperties != null && NewToken != null && Culture != null;
        public ContextToken NewToken { get; private set; }
        public Dictionary<GroupItem, (FacetViewProperty property, object value)> OldProperties { get; private set; }
        public ProxyBase OldProxy { get; private set; }
        public ContextToken OldToken { get; private set; }

        public void AddOldProperty(GroupItem groupItem, FacetViewProperty property, object value)
        {
            if (groupItem == null) { return; }
            if (property == null) { return; }
            // TryAdd keeps the first entry, so a second call for the same group item is ignored
            // rather than overwriting it or throwing.
            OldProperties.TryAdd(groupItem, (property, value));
        }

        public void AddNewProperty(GroupItem groupItem, FacetViewProperty property, object value)
        {
            if (groupItem == null) { return; }
            if (property == null) { return; }
            NewProperties.TryAdd(groupItem, (property, value));
        }


        public object GetOldValue(GroupItem key)
        {
            if (key == null) { return null; }
            if (OldProperties == null) { return null; }

            if (!OldProperties.TryGetValue(key, out var value))
            {
                return null;
            }
            // A null captured value means read on demand: the property's getter is invoked with
            // the old proxy and token, so a captured null is never returned directly.
            return value.value ?? value.property.Getter(OldProxy, OldToken);
        }

        public object GetNewValue(GroupItem key)
        {
            if (key == null) { return null; }
            if (NewProperties == null) { return null; }

            if (!NewProperties.TryGetValue(key, out var value))
            {
                return null;
            }
            // This is the same fallback as in GetOldValue, evaluated against NewProxy and NewToken
            // at call time.
            return value.value ?? value.property.Getter(NewProxy, NewToken);
        }
    }
}
