using System.Globalization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Localization;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Tests
{
    // The program's storages carry their configuration: the template it came from, a method, and a rule set with at
    // least one facet (permissions are calculated in a facet's view) whose API name the invariant strings give.
    // Here: one template, an empty method and one facet with one view.
    internal static class StorageConfiguration
    {
        internal static void Configure(IStorage storage)
        {
            storage.SetObject(new EvvitorConfigurationTemplate { Id = "tests", Name = "Tests" });
            storage.SetMethod(new Method());

            var facetType = new FacetType { Name = "Processes" };
            facetType.OrderedFacetViews.Add(new FacetView { Key = "Processes", Type = FacetViewType.TreeList });
            var ruleSet = new RuleSet();
            ruleSet.OrderedFacetTypes.Add(facetType);
            storage.SetObject(ruleSet);

            var strings = new Strings();
            strings.TryAddString(facetType.TextKey + ".ApiName", "processes");
            storage.SetObject(typeof(Strings), CultureInfo.InvariantCulture.TwoLetterISOLanguageName, strings);
        }
    }
}
