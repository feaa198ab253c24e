/*
 * Contract for a property that carries a personalization key and a filter state.
 * GetFilterStateText describes that state as text, with an optional culture that defaults to null.
 * GetViewFilter receives the whole map of string keys to IPersonalizable, the same shape that
 * IFacetViewDataSource.GetPersonizableProperties returns. Reset reports its outcome as a bool.
 */
using System.Collections.Generic;
using System.Globalization;

using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.BusinessObjects;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    public interface IPersonalizable
    {
        string AttributeType { get; }

        bool IsPersonizable { get; }

        string PersonalizationKey { get; }

        string GetFilterStateText(ContextToken token, ProxyBase proxy, CultureInfo externalCulture = null);

        ViewFilter GetViewFilter(ContextToken contextToken, IDictionary<string, IPersonalizable> userPersonizableProperties);

        bool Reset(ContextToken token, ProxyBase proxy);
    }
}
