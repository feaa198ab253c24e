/*
 * Builds the client-side bundles for a web application. These are a UTF-8 script of generated
 * enumerations and settings plus plugin scripts, a second script of localized resources and
 * activated features, and CSS split into several UTF-8 chunks. Process reads the application's
 * storage context, properties and theme. It pulls sources from WebPluginManager.Current and from
 * services found through ServiceLocator, and minifies them with the JS and CSS parsers. Each
 * generated script creates the PZ.Sy.Std namespace only if it is absent, so it works whether or
 * not another script already made it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Navigation;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.RegularExpressions;
using Evvitor.Base.WebUtilities;
using Evvitor.Web.Interfaces;
using Evvitor.Web.PluginManagement.Parser;
using MenuItemDataContext = Evvitor.Web.Interfaces.MenuItemDataContext;
using MenuItemType = Evvitor.Web.Interfaces.MenuItemType;

namespace Evvitor.Web.PluginManagement
{
    public class ClientProcessor
    {
        /// <summary>
        /// Minified script holding the resources and features objects; null until Process runs.
        /// </summary>
        public byte[] ClientFile { get; private set; }

        /// <summary>
        /// CSS output in chunks, each normally holding at most 4095 selector matches; a single
        /// source larger than that still goes into one chunk.
        /// </summary>
        public byte[][] CssFile { get; private set; }

        /// <summary>
        /// Minified script of the enumerations, the settings and every plugin JavaScript file.
        /// </summary>
        public byte[] JavaFile { get; private set; }

        public int Sequence { get { return 100; } }
        public string ServiceName { get { return "Evvitor Web Client Processor Service"; } }

        /// <summary>
        /// Emits an object whose keys and values are the activated feature names, plus isActivated,
        /// which is true for any key present. Features A and B yield { A : "A", B : "B",
        /// isActivated: ... }. A null context yields only isActivated. Names are written unquoted
        /// as keys, so each must be a valid JavaScript identifier.
        /// </summary>
        private static StringBuilder CreateClientFeaturesScripts(StorageContext context)
        {
            var resultBuilder = new StringBuilder();

            resultBuilder.AppendLine("var PZ = PZ || {};");
            resultBuilder.AppendLine("PZ.Sy = PZ.Sy || {};");
            resultBuilder.AppendLine("PZ.Sy.Std = PZ.Sy.Std || {};");

            resultBuilder.AppendLine("PZ.Sy.Std.Features = {");

            if (context != null)
            foreach (var feature in context.ActivatedFeatures)
            {
                // Every entry ends in a comma, which is valid because isActivated is always
                // appended after the loop.
                resultBuilder.AppendLine(feature + " : \"" + feature + "\",");
            }

            resultBuilder.AppendLine("isActivated: function(feature) { return this[feature] != null;  }");

            resultBuilder.AppendLine("}");

            return resultBuilder;
        }
        /// <summary>
        /// Emits a Resources singleton. Its getText(key, lang) looks text up by key and LCID. When
        /// lang is null and Navigation exists, it takes the route's lcid value. A missing key or
        /// language returns undefined.
        /// </summary>
        private static StringBuilder CreateClientResourcesScript(StorageContext context)
        {
            StringBuilder resultBuilder = new StringBuilder();
            resultBuilder.AppendLine("var PZ = PZ || {};");
            resultBuilder.AppendLine("PZ.Sy = PZ.Sy || {};");
            resultBuilder.AppendLine("PZ.Sy.Std = PZ.Sy.Std || {};");
            resultBuilder.AppendLine("PZ.Sy.Std.Resources = (function () {");
            resultBuilder.AppendLine(" function Resources() {");
            resultBuilder.AppendLine(" };");
            resultBuilder.AppendLine(" var resources = [];");
            resultBuilder.AppendLine(" var addResource = function (key, lang, text) {");
            resultBuilder.AppendLine("     if ((typeof resources[key]) === \"undefined\") {");
            resultBuilder.AppendLine("         resources[key] = [];");
            resultBuilder.AppendLine("     }");
            resultBuilder.AppendLine("     resources[key][lang] = text;");
            resultBuilder.AppendLine(" };");
            resultBuilder.AppendLine(" Resources.prototype.getText = function (key, lang) {");
            resultBuilder.AppendLine("     if (lang == null && PZ.Sy.Std.Navigation != null) {");
            resultBuilder.AppendLine("         lang = PZ.Sy.Std.Navigation.getRouteValue(\"lcid\");");
            resultBuilder.AppendLine("     }");
            resultBuilder.AppendLine("     return ((resources[key] || {})[lang]);");
            resultBuilder.AppendLine(" };");

            // Emits one addResource call per key from every IClientResourceService and per data
            // culture, with the key localized for that culture. Two keys and cultures 1033 and
            // 1031 give four calls; a null context gives none. The key is written between single
            // quotes as is, and only the text is JavaScript-escaped.
            foreach (var key in ServiceLocator.Current.GetAllServices<IClientResourceService>().SelectMany(s => s.ResourceKeys))
            {
                foreach (var lcid in context == null ? Enumerable.Empty<int>() : context.DataCultures.Select(c => c.LCID))
                {
                    resultBuilder.AppendFormat(" addResource('{0}',{1},'{2}');\n", key, lcid, HttpUtility.JavaScriptStringEncode(key.Localize(context, System.Globalization.CultureInfo.GetCultureInfo(lcid))));
                }
            }

            resultBuilder.AppendLine(" return new Resources();");
            resultBuilder.AppendLine("})();");

            return resultBuilder;
        }

        /// <summary>
        /// Emits a Settings singleton whose getSetting(key) returns the value added for that key,
        /// or undefined if there is none.
        /// </summary>
        private static StringBuilder CreateClientSettingsScript(LegacyProperties properties)
        {
            StringBuilder resultBuilder = new StringBuilder();
            resultBuilder.AppendLine("var PZ = PZ || {};");
            resultBuilder.AppendLine("PZ.Sy = PZ.Sy || {};");
            resultBuilder.AppendLine("PZ.Sy.Std = PZ.Sy.Std || {};");
            resultBuilder.AppendLine("PZ.Sy.Std.Settings = (function () {");
            resultBuilder.AppendLine(" function Settings() {");
            resultBuilder.AppendLine(" };");
            resultBuilder.AppendLine(" var settings = [];");
            resultBuilder.AppendLine(" var addSetting = function (key, value) {");
            resultBuilder.AppendLine("     settings[key] = value;");
            resultBuilder.AppendLine(" };");
            resultBuilder.AppendLine(" Settings.prototype.getSetting = function (key) {");
            resultBuilder.AppendLine("     return (settings[key]);");
            resultBuilder.AppendLine(" };");

            // Emits one addSetting call per key from every IClientSettingsService, with the value
            // read from the application properties. Values are always emitted as escaped
            // JavaScript strings, so numbers and booleans arrive on the client as text.
            foreach (var key in ServiceLocator.Current.GetAllServices<IClientSettingsService>().SelectMany(s => s.SettingKeys))
            {
                resultBuilder.AppendFormat(" addSetting('{0}','{1}');\n", key, HttpUtility.JavaScriptStringEncode(properties.GetProperty(key)));
            }

            resultBuilder.AppendLine(" return new Settings();");
            resultBuilder.AppendLine("})();");

            return resultBuilder;
        }

        /// <summary>
        /// For each enum type, emits an object under PZ.Sy.Std that maps member names to underlying
        /// numbers, plus getName(value). Null and non-enum entries are skipped. Enums sharing a
        /// simple Name write into the same object, because it is reused when it already exists.
        /// </summary>
        private static StringBuilder CreateEnumerationsScript(params Type[] types)
        {
            StringBuilder resultBuilder = new StringBuilder();
            resultBuilder.AppendLine("var PZ = PZ || {};");
            resultBuilder.AppendLine("PZ.Sy = PZ.Sy || {};");
            resultBuilder.AppendLine("PZ.Sy.Std = PZ.Sy.Std || {};");

            if (types != null)
            {
                foreach (var type in types)
                {
                    if (type == null || !type.IsEnum)
                        continue;

                    resultBuilder.AppendFormat("PZ.Sy.Std.{0} = PZ.Sy.Std.{0} || {{}};\n", type.Name);
                    var switchBuilder = new StringBuilder();

                    foreach (var value in Enum.GetValues(type))
                    {
                        // Converting to the underlying type yields the number. For an enum Color {
                        // Red = 1 } this writes PZ.Sy.Std.Color.Red = 1; and adds case 1: return
                        // 'Red'; to the switch.
                        var underlyingValue = Convert.ChangeType(value, Enum.GetUnderlyingType(type));
                        var name = Enum.GetName(type, value);
                        resultBuilder.AppendFormat("PZ.Sy.Std.{0}.{1} = {2};\n", type.Name, name, underlyingValue);
                        switchBuilder.AppendFormat("case {0}: return '{1}';\n", underlyingValue, name);

                    }

                    resultBuilder.AppendFormat("PZ.Sy.Std.{0}.getName = function (value) {{\n", type.Name);
                    resultBuilder.AppendLine("switch(value) {");
                    resultBuilder.Append(switchBuilder.ToString());
                    // Values that no numeric case matches fall back to a case-insensitive search
                    // of the object's keys, so getName('red') returns 'Red'. The search walks
                    // every enumerable key, getName included. Null or unmatched input returns
                    // null.
                    resultBuilder.AppendLine("default:");
                    resultBuilder.AppendLine("\tif (value == null) {");
                    resultBuilder.AppendLine("\t\treturn null;");
                    resultBuilder.AppendLine("\t} else {");
                    resultBuilder.AppendLine("\t\tfor (var v in this) {");
                    resultBuilder.AppendLine("\t\t\tif (v.toLowerCase() === value.toString().toLowerCase()) { return v; }");
                    resultBuilder.AppendLine("\t\t}");
                    resultBuilder.AppendLine("\t\treturn null;");
                    resultBuilder.AppendLine("\t}");
                    resultBuilder.AppendLine("}");
                    resultBuilder.AppendLine("};");
                }
            }

            return resultBuilder;
        }

        /// <summary>
        /// Rewrites the CSS declarations matched by CssPropertyRegex into property:value; pairs
        /// taken from the theme. Non-Url declarations use the theme property TYPE.PARAM and fall
        /// back to the declaration's own value. With TYPE Color, PARAM Header, CSSPROP color and
        /// CSSVALUE red, the result is color: followed by the theme's Color.Header value, or red if
        /// that is missing.
        /// </summary>
        private static string DoReplacements(Theme theme, string css)
        {
            var regex = new CssPropertyRegex();
            return regex.Replace(
                    css,
                    m =>
                    {
                        if (m.Success)
                        {
                            var decl = new
                            {
                                Type = m.Groups["TYPE"].Value,
                                Parameter = m.Groups["PARAM"].Value,
                                CSS = new
                                {
                                    Property = m.Groups["CSSPROP"].Value,
                                    Value = m.Groups["CSSVALUE"].Value
                                },
                                Format = new Func<object, object, string>((property, value) => string.Format("{0}:{1};", property, value))
                            };

                            // For Url declarations, each PROPERTY placeholder in the parameter
                            // becomes the theme's Url.<name> value, or empty if missing. Every ~
                            // becomes ../../../.., and the result is wrapped in url(...).
                            if (decl.Type == "Url")
                            {
                                var propertyRegex = new PropertyRegex();
                                var x = propertyRegex.Replace(decl.Parameter, r => theme.GetProperty(string.Format("Url.{0}", r.Groups["PROPERTY"].Value), ""));

                                return decl.Format(decl.CSS.Property, string.Format("url({0})", x.Replace("~", "../../../..")));
                            }

                            return decl.Format(decl.CSS.Property, theme.GetProperty(string.Format("{0}.{1}", decl.Type, decl.Parameter), decl.CSS.Value));
                        }
                        return "";
                    });
        }

        /// <summary>
        /// Yields the enumerations script first, then the settings script, as (name, content)
        /// tuples; the Union in Process needs this tuple shape to merge them with plugin files.
        /// </summary>
        private static IEnumerable<Tuple<string, string>> GetBeginningScripts(LegacyProperties properties)
        {
            yield return new Tuple<string, string>(
                "EnumerationsScript",
                CreateEnumerationsScript(
                    typeof(Role),
                    typeof(AttributeDataType),
                    typeof(OperationResultType),
                    typeof(OperationResultOutput),
                    typeof(CandidateDirection),
                    typeof(KindType),
                    typeof(FacetViewType),
                    typeof(MenuItemActionType),
                    typeof(MenuItemDataContext),
                    typeof(MenuItemLocation),
                    typeof(Evvitor.Base.Framework.Services.MenuItemType),
                    typeof(NavigationCommand),
                    typeof(MoveAction),
                    typeof(Evvitor.Base.Framework.Configuration.ReadOnlyCollectionContext),
                    typeof(Evvitor.Base.Framework.Configuration.ReadOnlyContext),
                    typeof(Evvitor.Base.Framework.Configuration.DisplayFormat),
                    typeof(FacetViewSelectionMode),
                    typeof(RelatedContextBase.MultiSelection),
                    typeof(NotificationType),
                    typeof(FacetViewFilterType),
                    typeof(RefreshModes),
                    typeof(PlaneTypes)
                ).ToString());

            yield return new Tuple<string, string>(
                "ClientSettingsScript",
                CreateClientSettingsScript(properties).ToString());
        }

        /// <summary>
        /// Rebuilds all three outputs from the current application state and overwrites earlier
        /// results, so it can be called again. A new Theme is used when the storage context is null
        /// or invalid, but the context itself is still passed on even when invalid.
        /// </summary>
        public void Process(WebApplication app)
        {
            var context = app.StorageContext;
            var properties = app.Properties;
            var theme = (app.StorageContext != null && app.StorageContext.IsValid ? app.StorageContext.Theme : null) ?? new Theme();

            var webPluginManager = WebPluginManager.Current;

            // Generated scripts come before plugin files. Union drops any (name, content) pair
            // equal to an earlier one, since tuples compare by value. Each piece gets a //SOURCE
            // FILE: header before minification, which is skipped under debug compilation.
            JavaFile = Encoding.UTF8.GetBytes(
                    GetBeginningScripts(properties)
                        .Union(webPluginManager.GetJavaFiles())
                        .Select(t => string.Format("//SOURCE FILE: {0}\n{1}", t.Item1, t.Item2))
                        .ParseAndCombine<JSMinifyParser>()
                 );

            List<byte[]> result = new List<byte[]>();
            List<string> build = new List<string>();

            var cssMinify = new CSSMinifyParser();

            // Plugin CSS gets theme replacements and a source header. CSS from each ICssGenerator
            // is added as returned, and Union removes any repeated string.
            var css = webPluginManager.GetCssFiles()
                        .Select(t => string.Format("/*SOURCE FILE: {0}*/\n{1}", t.Item1, DoReplacements(theme, t.Item2)))
                        .Union(ServiceLocator.Current.GetAllServices<ICssGenerator>().Select(s => s.GetCss(context, properties)));

            var selectors = new CssSelectorRegex();

            var count = 0;

            // Each minified piece is measured by its CssSelectorRegex match count. If adding it
            // would push the running total past 4095, the current chunk is flushed first. Pieces
            // of 3000, 1000 and 200 selectors put the first two in one chunk (4000), and the third
            // starts a new chunk because 4200 exceeds the limit.
            foreach (var line in css)
            {
                var config = line;
                config = cssMinify.Parse(config);

                var cssDefs = selectors.Matches(config).Count;
                if (count + cssDefs > 4095)
                {
                    result.Add(System.Text.Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, build)));
                    build.Clear();
                    count = 0;
                }

                count += cssDefs;
                build.Add(config);
            }

            // Flushes the last partial chunk; with no CSS input at all, the array stays empty.
            if (build.Count > 0)
            {
                result.Add(System.Text.Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, build)));
            }

            // Resources come before features, separated by a blank line. Both are minified
            // together as one text, since a StringBuilder becomes a one-item sequence.
            var scriptBuilder = CreateClientResourcesScript(context).AppendLine()
                .Append(CreateClientFeaturesScripts(context));

            ClientFile = System.Text.Encoding.UTF8.GetBytes(scriptBuilder.ParseAndCombine<JSMinifyParser>());
            CssFile = result.ToArray();
        }
    }
}
