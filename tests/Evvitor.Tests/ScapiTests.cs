using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Method;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.OfficeUtilities.WdFacade;
using Evvitor.Plugin.Document;
using Evvitor.Plugin.Document.Importer;
using Evvitor.Plugin.Document.Scapi;
using Evvitor.Plugin.MemoryStorage;
using Xunit;

namespace Evvitor.Tests
{
    // The Scapi parser and the interpreter's Run are internal to the web assembly; they are reached by name.
    public class ScapiTests
    {
        private const string Template =
            @"{\rtf1{\fonttbl{\f0 Arial;}}<% context($item, ""Item"") %>Name: {\b <%= $item %>}; " +
            @"Description: <%= attribute($item, ""AT_DESC"", ""none"") rp %>\par " +
            @"<% foreach($part, stringsplit(""a;b"", "";"")) %>[<%= $part %>]<% foreachend %>}";

        private static readonly Assembly Web = typeof(Interpreter).Assembly;

        // A template becomes raw RTF and tags; the context tag names the variable and class the exporter reads.
        [Fact]
        public void OwnTemplate_IsParsedIntoRawRtfAndTags()
        {
            var template = Parse(Template, out var errors);

            Assert.Empty(errors);
            Assert.Equal("$item", Get(template, "ContextName"));
            Assert.Equal("Item", Get(template, "ContextClass").ToString());
            var elements = ((IEnumerable)Get(template, "Elements")).Cast<object>().ToList();
            Assert.Equal(
                new[] { "RawRtf", "ExecTag", "RawRtf", "EchoTag", "RawRtf", "EchoTag", "RawRtf", "ExecTag", "RawRtf", "EchoTag", "RawRtf", "ExecTag", "RawRtf" },
                elements.Select(e => e.GetType().Name));
            Assert.Equal(@"attribute($item, ""AT_DESC"", ""none"") rp", Call(elements[5], "ToStringRepresentation"));
            Assert.Equal(new[] { @"\f0 Arial;" }, (IEnumerable)Get(template, "FontTableEntries"));
        }

        // A tag that breaks off is refused; the error names the line and column of the token where it broke.
        [Fact]
        public void BrokenTag_IsRefusedWithItsPlace()
        {
            var template = Parse("{\\rtf1 a\n<% foo(1, %>}", out var errors);

            Assert.Null(template);
            var error = Assert.Single(errors.Cast<object>());
            Assert.Equal(2, Get(error, "Line"));
            Assert.Equal(10, Get(error, "Column"));
            Assert.StartsWith("Syntax error, unexpected TagEnd", (string)Get(error, "Message"));
        }

        // The template run for an entity writes its name and an attribute, drops the flagged paragraph and repeats the loop.
        [Fact]
        public void OwnTemplate_IsInterpretedForAnEntity()
        {
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            // The exporter runs on a context's storage, which the context wraps in its application layer
            // and reads the storage's method from (here one that defines no types).
            var memory = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            memory.SetMethod(new Method());
            var storage = new FixedContext(memory).Storage;
            var item = storage.CreateTransientItem(ItemKind.OBJ);
            item.Type = "OT_FUNC";
            item.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, "Check order");
            item.SetAttributeValue("AT_DESC", CultureInfo.InvariantCulture, "Checks the order");
            storage.StoreWithDependencies(item);

            var template = Parse(Template, out _);
            var output = new MemoryStream();
            using (var writer = new StreamWriter(output))
            {
                var run = typeof(Interpreter).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                    .Single(m => m.Name == "Run" && m.GetParameters().Any(p => p.ParameterType == typeof(StreamWriter)));
                run.Invoke(null, new object[] { null, template, item, writer, new EvvitorDocumentExporter.ExportSettings(null), null });
            }

            var rtf = Encoding.UTF8.GetString(output.ToArray());
            Assert.Contains(@"Name: {\b Check order}; Description: Checks the order[a][b]}", rtf);
        }

        // Both document plugins are created through the plugin registry, which refuses them without the "dx" and "di" features.
        [Fact]
        public void DocumentPlugins_AreRefusedWithoutLicence()
        {
            PluginManager.RegisterPlugin(typeof(EvvitorDocumentExporter));
            PluginManager.RegisterPlugin(typeof(EvvitorDocumentImporter));

            Assert.Null(PluginManager.GetInstance().Plugins["EvvitorDocumentExporter"].GetInstance());
            Assert.Null(PluginManager.GetInstance().Plugins["EvvitorDocumentImporter"].GetInstance());
        }

        // Rich text of an attribute becomes RTF: inline formats as groups, list entries as indented paragraphs with their bullet.
        [Fact]
        public void RichTextAttribute_IsWrittenAsRtf()
        {
            var rtf = FormatAttribute("<p>Checks <b>the</b> order</p><ul><li>one</li><li>two</li></ul>", 0);

            Assert.Equal(@"Checks {\b the} order\par {\fi-284\li284 \'95\tab one\par}{\fi-284\li284 \'95\tab two\par}", rtf);
            // A hexadecimal character reference gives the character, as the decimal one does; a vertical tab is dropped.
            Assert.Equal(FormatAttribute("<p>caf&#233; a&#11;b</p>", 0), FormatAttribute("<p>caf&#xE9; a&#x0B;b</p>", 0));
        }

        // The RTF of a document converted to DOCX is kept whole, also when the table of contents cannot be updated and
        // the conversion runs again without it.
        [Fact]
        public void RtfDocument_ConvertedToDocx_KeepsItsContent()
        {
            var rtf = @"{\rtf1 Name: {\b Check order}\par}";
            var docx = new MemoryStream();
            WdApplication.CreateWdApplication().ConvertFormat(new MemoryStream(Encoding.ASCII.GetBytes(rtf)), docx, ".rtf", ".docx");

            using (var document = WordprocessingDocument.Open(new MemoryStream(docx.ToArray()), false))
            using (var chunk = new StreamReader(document.MainDocumentPart.AlternativeFormatImportParts.Single().GetStream()))
                Assert.Equal(rtf, chunk.ReadToEnd());
        }

        // A table in rich text becomes table rows only outside the document's own tables; inside one its cells are separated by tabs.
        [Fact]
        public void RichTextTable_InsideATable_IsNotNested()
        {
            const string table = "<table><tr><td>a</td><td>b</td></tr></table>";

            Assert.Contains(@"\pard\intbl a\cell \pard\intbl b\cell \row", FormatAttribute(table, 0));
            var nested = FormatAttribute(table, 1);
            Assert.Contains(@"a\tab b", nested);
            Assert.DoesNotContain(@"\trowd", nested);
        }

        // configstringvalue needs a text key; a template that passes anything else fails with the keyword named.
        [Fact]
        public void ConfigStringValue_WithoutTextKey_IsRefused()
        {
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            var interpreter = Interpreter.PrepareForUnitTest(null, CultureInfo.InvariantCulture, null, null, out _);
            var call = interpreter.CreateFunctionCallForUnitTest("configstringvalue", 1);
            int position = 0;
            bool suppressOutput = false, suppressParsing = false;

            var error = Assert.Throws<ArgumentException>(() => interpreter.ExecuteFunctionCallForUnitTest(call, 0, ref position, ref suppressOutput, ref suppressParsing));
            Assert.Contains("(configstringvalue)", error.Message);
        }

        // A null sorts after any value whichever side it stands on, so lt and gt agree when their sides swap.
        [Fact]
        public void Comparisons_WithNull_SortTheNullLast()
        {
            bool Compare(string name, object left, object right) =>
                (bool)typeof(Interpreter).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { new[] { left, right } });

            Assert.True(Compare("__lt", "a", null));
            Assert.False(Compare("__gt", "a", null));
            Assert.True(Compare("__gt", null, "a"));
            Assert.False(Compare("__lt", null, "a"));
        }

        // A number with a dot grouping the thousands and a comma as decimal mark is added as such, as is the other way round.
        [Fact]
        public void MathAdd_NumberWithCommaDecimalMark_IsReadAsSuch()
        {
            var interpreter = Interpreter.PrepareForUnitTest(null, CultureInfo.InvariantCulture, null, null, out _);
            float Add(string left, string right) =>
                (float)typeof(Interpreter).GetMethod("__mathadd", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(interpreter, new object[] { new object[] { left, right } });

            Assert.Equal(1235.5f, Add("1.234,5", "1"));
            Assert.Equal(1235.5f, Add("1,234.5", "1"));
        }

        private static string FormatAttribute(string html, int tableNestingLevel)
        {
            Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            var interpreter = Interpreter.PrepareForUnitTest(null, CultureInfo.InvariantCulture, null, null, out _);
            var pre = typeof(Interpreter).GetMethod("__formatAttribute", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(interpreter, new object[] { html, "AT_DESC", tableNestingLevel });
            return (string)Get(pre, "Preformatted");
        }

        private static object Parse(string rtf, out IList errors)
        {
            var parse = Web.GetType("Evvitor.Plugin.Document.Scapi.Parser", true)
                .GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                .Single(m => m.Name == "ParseTemplate" && m.GetParameters()[0].ParameterType == typeof(Stream));
            var arguments = new object[] { new MemoryStream(Encoding.ASCII.GetBytes(rtf)), "own.rtf", CultureInfo.InvariantCulture, null };
            var template = parse.Invoke(null, arguments);
            errors = (IList)arguments[3];
            return template;
        }

        private static object Get(object target, string name) =>
            target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);

        private static object Call(object target, string name) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, null);
    }
}
