/*
 * Builds a web application's client assets as UTF-8 bytes: one JavaScript bundle, one client
 * script of resources and feature flags, and one or more CSS bundles. Process takes the
 * StorageContext, properties and theme from the application. It puts generated scripts ahead of
 * the plugin scripts registered with WebPluginManager and minifies them through ParseAndCombine.
 * Plugin CSS goes through the theme substitutions in DoReplacements and is joined with CSS from
 * ICssGenerator services. Each file is minified on its own and the files are grouped into chunks
 * by selector count. Every generated script attaches its members to the PZ.Sy.Std namespace object
 * in the browser.
 */
using Evvitor.Web.Interfaces;
using System.Globalization;

namespace Evvitor.Web.PluginMangement
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Base.Framework.FrameworkServices.Configuration;
    using Base.Framework.FrameworkServices.Configuration.Navigation;
    using Base.Framework.FrameworkServices.Configuration.Rules;
    using Base.Framework.FrameworkServices.Plugins;
    using Base.Framework.FrameworkServices.Services;
    using Base.Framework.Method;
    using Base.Framework.Services.ContextService;
    using Base.Framework.Utilities;
    using Base.RegularExpressions;
    using Base.WebUtilities;
    using global::Evvitor.Web.PluginMangement.Parser;
    using System.Web;
    using System.Web.Configuration;
    using System.Linq;
    using Base.Framework;
    using Base.Framework.BusinessObjects;
    using Base.Framework.Configuration;
    using Base.Framework.FrameworkServices.Utilities;
    using Base.Framework.Services;

    public class ClientProcessor
    {
        /// <summary>
        /// Holds the resources script followed by the feature flags; it stays null until Process
        /// first runs.
        /// </summary>
        public byte[] ClientFile { get; private set; }

        /// <summary>
        /// Each element is one chunk of minified CSS files joined by newlines; Process sets the
        /// selector limit for a chunk.
        /// </summary>
        public byte[][] CssFile { get; private set; }

        /// <summary>
        /// Holds the generated enumeration and settings scripts followed by every registered plugin
        /// script, as one bundle.
        /// </summary>
        public byte[] JavaFile { get; private set; }

        public int Sequence
        {
            get { return 100; }
        }

        public string ServiceName
        {
            get { return "Evvitor Web Client Processor Service"; }
        }

        /// <summary>
        /// Emits PZ.Sy.Std.Features as an object whose keys and values are both the activated
        /// feature names, so isActivated(name) is true only for listed features. Every entry ends
        /// with a comma, and isActivated always follows, which keeps the literal valid. With a null
        /// context only isActivated is written, and the unbraced if governs the whole loop.
        /// </summary>
        private static StringBuilder CreateClientFeaturesScripts(StorageContext context)
        {
            StringBuilder script = new StringBuilder();
            // The x = x || {} form keeps a namespace object that another script has already
            // created, so the generated scripts can load in any order.
            script.AppendLine("var PZ = PZ || {};");
            script.AppendLine("PZ.Sy = PZ.Sy || {};");
            script.AppendLine("PZ.Sy.Std = PZ.Sy.Std || {};");
            script.AppendLine("PZ.Sy.Std.Features = {");
            if (context != null)
            foreach (var f in context.ActivatedFeatures)
            {
                script.AppendLine(f + " : \"" + f + "\",");
            }
            script.AppendLine("isActivated: function(feature) { return this[feature] != null;  }");
            script.AppendLine("}");
            return script;
        }

        /// <summary>
        /// Emits PZ.Sy.Std.Resources with getText(key, lang), filled by one addResource call for
        /// each pair of resource key and data culture. For key Save and LCID 1033 it writes
        /// addResource('Save',1033,'&lt;text&gt;'), where the localized text is JavaScript-escaped.
        /// </summary>
        private static StringBuilder CreateClientResourcesScript(StorageContext context)
        {
            StringBuilder script = new StringBuilder();

            script.AppendLine("var PZ = PZ || {};");
            script.AppendLine("PZ.Sy = PZ.Sy || {};");
            script.AppendLine("PZ.Sy.Std = PZ.Sy.Std || {};");
            script.AppendLine("PZ.Sy.Std.Resources = (function () {");
            script.AppendLine(" function Resources() {");
            script.AppendLine(" };");

            script.AppendLine(" var resources = [];");
            script.AppendLine(" var addResource = function (key, lang, text) {");
            script.AppendLine("     if ((typeof resources[key]) === \"undefined\") {");
            script.AppendLine("         resources[key] = [];");
            script.AppendLine("     }");
            script.AppendLine("     resources[key][lang] = text;");
            script.AppendLine(" };");
            script.AppendLine(" Resources.prototype.getText = function (key, lang) {");
            // Without a language, getText uses the route value lcid when the navigation script is
            // loaded. A missing key or language gives undefined.
            script.AppendLine("     if (lang == null && PZ.Sy.Std.Navigation != null) {");
            script.AppendLine("         lang = PZ.Sy.Std.Navigation.getRouteValue(\"lcid\");");
            script.AppendLine("     }");
            script.AppendLine("     return ((resources[key] || {})[lang]);");
            script.AppendLine(" };");
            foreach (var key in ServiceLocator.Current.GetAllServices<IClientResourceService>().SelectMany(s => s.ResourceKeys))
            {
                // A null context yields no cultures, so no resources are added.
                foreach (var lcid in context == null ? Enumerable.Empty<int>() : context.DataCultures.Select(c => c.LCID))
                {
                    script.AppendFormat(" addResource('{0}',{1},'{2}');\n", key, lcid, HttpUtility.JavaScriptStringEncode(key.Localize(context, CultureInfo.GetCultureInfo(lcid))));
                }
            }
            script.AppendLine(" return new Resources();");
            script.AppendLine("})();");

            return script;
        }

        /// <summary>
        /// Emits PZ.Sy.Std.Settings with getSetting(key). It writes one addSetting call for each
        /// key from every IClientSettingsService, and reads each value from the legacy properties.
        /// </summary>
        private static StringBuilder CreateClientSettingsScript(StorageContext context, LegacyProperties properties)
        {
            StringBuilder script = new StringBuilder();

            script.AppendLine("var PZ = PZ || {};");
            script.AppendLine("PZ.Sy = PZ.Sy || {};");
            script.AppendLine("PZ.Sy.Std = PZ.Sy.Std || {};");
            script.AppendLine("PZ.Sy.Std.Settings = (function () {");
            script.AppendLine(" function Settings() {");
            script.AppendLine(" };");

            script.AppendLine(" var settings = [];");
            script.AppendLine(" var addSetting = function (key, value) {");
            script.AppendLine("     settings[key] = value;");
            script.AppendLine(" };");
            script.AppendLine(" Settings.prototype.getSetting = function (key) {");
            script.AppendLine("     return (settings[key]);");
            script.AppendLine(" };");
            foreach (var key in ServiceLocator.Current.GetAllServices<IClientSettingsService>().SelectMany(s => s.SettingKeys))
            {
                // The value is escaped inside single quotes, so every setting reaches the
                // browser as a string.
                script.AppendFormat(" addSetting('{0}','{1}');\n", key, HttpUtility.JavaScriptStringEncode(properties.GetProperty(key)));
            }
            script.AppendLine(" return new Settings();");
            script.AppendLine("})();");

            return script;
        }

        /// <summary>
        /// Emits one PZ.Sy.Std.&lt;EnumName&gt; object per enum type, holding a numeric property
        /// for each member and a getName function. Null and non-enum types are skipped. For an enum
        /// Color with member Red = 1 it writes PZ.Sy.Std.Color.Red = 1; and adds case 1: return
        /// 'Red'; to the switch.
        /// </summary>
        private static StringBuilder CreateEnumerationsScript(StorageContext context, params Type[] types)
        {
            StringBuilder script = new StringBuilder();

            script.AppendLine("var PZ = PZ || {};");
            script.AppendLine("PZ.Sy = PZ.Sy || {};");
            script.AppendLine("PZ.Sy.Std = PZ.Sy.Std || {};");

            if (types != null)
            {
                foreach (var type in types)
                {
                    if (type != null && type.IsEnum)
                    {
                        // The doubled braces are format escapes and produce an empty object
                        // literal.
                        script.AppendFormat("PZ.Sy.Std.{0} = PZ.Sy.Std.{0} || {{}};\n", type.Name);

                        StringBuilder toStringFunction = new StringBuilder();

                        foreach (var v in System.Enum.GetValues(type))
                        {
                            // Converting to the underlying type makes the value print as a number
                            // rather than as the member name.
                            var value = Convert.ChangeType(v, Enum.GetUnderlyingType(type));
                            var name = Enum.GetName(type, v);
                            script.AppendFormat("PZ.Sy.Std.{0}.{1} = {2};\n", type.Name, name, value);
                            toStringFunction.AppendFormat("case {0}: return '{1}';\n", value, name);
                        }

                        script.AppendFormat("PZ.Sy.Std.{0}.getName = function (value) {{\n", type.Name);
                        script.AppendLine("switch(value) {");
                        script.Append(toStringFunction.ToString());
                        // A value that matches no case is compared case-insensitively against the
                        // object's property names, so getName('red') returns 'Red'. Null, or a
                        // number with no case, returns null.
                        script.AppendLine("default:");
                        script.AppendLine("	if (value == null) {");
                        script.AppendLine("		return null;");
                        script.AppendLine("	} else {");
                        script.AppendLine("		for (var v in this) {");
                        script.AppendLine("			if (v.toLowerCase() === value.toString().toLowerCase()) { return v; }");
                        script.AppendLine("		}");
                        script.AppendLine("		return null;");
                        script.AppendLine("	}");
                        script.AppendLine("}");
                        script.AppendLine("};");
                    }
                }
            }
            return script;
        }

        /// <summary>
        /// Rewrites each declaration matched by CssPropertyRegex as property:value; using the
        /// theme. Type Color with parameter Primary reads the theme property Color.Primary and
        /// falls back to the matched CSS value.
        /// </summary>
        private static string DoReplacements(StorageContext context, Theme theme, string css)
        {
            CssPropertyRegex regex = new CssPropertyRegex();

            return regex.Replace(css, m =>
            {
                if (m.Success)
                {
                    var value = new
                    {
                        CSS = new
                        {
                            Property = m.Groups["CSSPROP"].Value,
                            Value = m.Groups["CSSVALUE"].Value,
                        },
                        Type = m.Groups["TYPE"].Value,
                        Parameter = m.Groups["PARAM"].Value,
                        ToString = new Func<object, object, string>((property, v) =>
                        {
                            return string.Format("{0}:{1};", property, v);
                        })
                    };
                    // Each PropertyRegex placeholder in a Url parameter is replaced by the theme
                    // property Url.<name>, or by an empty string when that property is missing.
                    // Then every ~ becomes ../../../.. and the result is wrapped in url().
                    if (value.Type == "Url")
                    {
                        PropertyRegex regex1 = new PropertyRegex();
                        var u = regex1.Replace(value.Parameter, (r => theme.GetProperty(string.Format("Url.{0}", r.Groups["PROPERTY"].Value), "")));
                        return value.ToString(value.CSS.Property, string.Format("url({0})", u.Replace("~", "../../../..")));
                    }
                    return value.ToString(value.CSS.Property, theme.GetProperty(string.Format("{0}.{1}", value.Type, value.Parameter), value.CSS.Value));
                }
                return "";
            });
        }

        /// <summary>
        /// Yields the scripts that come before the plugin scripts, each paired with the name used
        /// in its source header: the enumerations for a fixed list of enum types first, then the
        /// client settings.
        /// </summary>
        private static IEnumerable<Tuple<string, string>> GetBeginningScripts(StorageContext context, LegacyProperties properties)
        {
            yield return new Tuple<string, string>("EnumerationsScript", CreateEnumerationsScript(context, typeof(Role), typeof(AttributeDataType), typeof(OperationResultType), typeof(OperationResultOutput), typeof(CandidateDirection), typeof(KindType),
                typeof(FacetViewType), typeof(MenuItemActionType),
                typeof(MenuItemDataContext), typeof(MenuItemLocation), typeof(MenuItemType), typeof(NavigationCommand), typeof(MoveAction), typeof(ReadOnlyCollectionContext),
                typeof(ReadOnlyContext), typeof(DisplayFormat), typeof(FacetViewSelectionMode), typeof(RelatedContextBase.MultiSelection), typeof(NotificationType), typeof(FacetViewFilterType),
                typeof(RefreshModes), typeof(PlaneTypes)).ToString());
            yield return new Tuple<string, string>("ClientSettingsScript", CreateClientSettingsScript(context, properties).ToString());
        }


        public void Process(WebApplication app)
        {
            StorageContext context = app.StorageContext;
            LegacyProperties properties = app.Properties;
            // A null or invalid context falls back to a new default Theme.
            var theme = ((context != null && context.IsValid) ? context.Theme : null) ?? new Theme();

            WebPluginManager manager = WebPluginManager.Current;
            // Each script gets a //SOURCE FILE: header naming it. Union drops pairs that are equal
            // in both name and content, so scripts registered twice appear once.
            JavaFile = Encoding.UTF8.GetBytes(GetBeginningScripts(context, properties)
                .Union(manager.GetJavaFiles())
                .Select(t => string.Format("//SOURCE FILE: {0}\n{1}", t.Item1, t.Item2))
                .ParseAndCombine<JSMinifyParser>());

            List<byte[]> cssFiles = new List<byte[]>();
            List<string> files = new List<string>();
            var cssMinifyer = new CSSMinifyParser();
            var regex1 = new CssSelectorRegex();
            int numberOfSelectors = 0;
            // Plugin CSS gets a source header and theme replacements, while generator CSS is added
            // as it is; Union removes identical strings. Unlike the scripts, CSS is minified even
            // with debug compilation on.
            foreach (var file in manager.GetCssFiles()
                .Select(t => string.Format("/*SOURCE FILE: {0}*/\n{1}", t.Item1, DoReplacements(context, theme, t.Item2)))
                .Union(ServiceLocator.Current.GetAllServices<ICssGenerator>().Select(s => s.GetCss(context, properties))))
            {
                string s = file;
                s = cssMinifyer.Parse(s);
                var count = regex1.Matches(s).Count;
                // When the next file would push the running selector count past 4095, the files
                // gathered so far become one chunk and counting restarts. With 4000 gathered and a
                // file of 200, 4200 is over the limit, so the 4000 are flushed and the new chunk
                // starts at 200. Files are never split.
                if (numberOfSelectors + count > 4095)
                {
                    cssFiles.Add(Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, files)));
                    files.Clear();
                    numberOfSelectors = 0;
                }
                numberOfSelectors += count;
                files.Add(s);
            }
            // Flushes the last partial chunk. With no CSS at all, CssFile is an empty array.
            if (files.Count > 0)
            {
                cssFiles.Add(Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, files)));
            }

            // Resources come first, then a blank line and the feature flags, minified together
            // unless debug compilation is on.
            var sc = CreateClientResourcesScript(context).AppendLine().Append(CreateClientFeaturesScripts(context));
            ClientFile = Encoding.UTF8.GetBytes(sc.ParseAndCombine<JSMinifyParser>());
            CssFile = cssFiles.ToArray();
        }
    }
}
