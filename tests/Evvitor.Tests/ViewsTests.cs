/*
 * Two checks of the web root's Razor views. The first finds the web root by climbing from the test
 * folder, turns every view into C# with MVC's Razor host and the namespaces of its nearest Views
 * web.config, and compiles them all in one pass against the framework and the bin assemblies. The
 * second builds a memory storage whose method holds a CombinedValue attribute type, signs an
 * architect in, and renders the precompiled Attribute details view for that attribute, expecting
 * no output. RazorNamespaces, PageRequest and IsManaged serve these two tests.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.Razor;
using System.Xml.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.MemoryStorage;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Controllers;
using Evvitor.Web.Plugin.Base.Areas.BasePlugin.Models;
using Microsoft.CSharp;
using RazorGenerator.Mvc;
using Xunit;

namespace Evvitor.Tests
{
    public class ViewsTests
    {
        // ASP.NET compiles the views of the web root when a page first asks for them, with MVC's Razor host and the
        // namespaces of the nearest Views web.config. Do the same for every view at once: each must compile against the
        // program, with the model type its action passes and the members it shows.
        [Fact]
        public void Views_CompileAgainstTheProgram()
        {
            var web = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(web, "Evvitor.Web", "Global.asax")))
            {
                // BaseDirectory ends with a separator, and GetDirectoryName of "/a/b/" would give
                // back "/a/b"; trimming first makes each pass climb one level, "/a/b/" to "/a".
                web = Path.GetDirectoryName(web.TrimEnd('/'));
            }
            web = Path.Combine(web, "Evvitor.Web");

            // The Razor host of MVC needs System.Web.WebPages.Razor, which only the web root's bin holds.
            ResolveEventHandler fromBin = (s, e) =>
            {
                // Resolves any assembly the load context cannot find from the web root's bin, by
                // its simple name plus ".dll"; null lets the resolution fail as usual.
                var dll = Path.Combine(web, "bin", new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(dll) ? Assembly.LoadFrom(dll) : null;
            };
            AppDomain.CurrentDomain.AssemblyResolve += fromBin;
            var hostType = Type.GetType("System.Web.Mvc.Razor.MvcWebPageRazorHost, System.Web.Mvc", true);
            var units = new List<CodeCompileUnit>();
            // Copies of views under bin or obj are skipped, matched on forward-slash paths.
            var views = Directory.GetFiles(web, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".cshtml", StringComparison.OrdinalIgnoreCase))
                .Where(f => !f.Contains("/bin/") && !f.Contains("/obj/"));
            foreach (var file in views)
            {
                // The host gets the view's virtual path, e.g.
                // "/src/Evvitor.Web/Views/Home/Index.cshtml" gives "~/Views/Home/Index.cshtml",
                // and the physical file.
                var host = (RazorEngineHost)Activator.CreateInstance(hostType, "~" + file.Substring(web.Length), file);
                foreach (var ns in RazorNamespaces(web, Path.GetDirectoryName(file)))
                {
                    host.NamespaceImports.Add(ns);
                }
                host.DefaultNamespace = "ASP";
                // All units go into one assembly, so each view needs a class name of its own in
                // namespace ASP: View0, View1 and so on, by the count of units generated so far.
                host.DefaultClassName = "View" + units.Count;
                GeneratorResults generated;
                using (var reader = new StreamReader(file))
                {
                    generated = new RazorTemplateEngine(host).GenerateCode(reader);
                }
                // A Razor parse error fails the test here and names the view, before any
                // compilation.
                Assert.True(generated.Success, file + ": " + string.Join("; ", generated.ParserErrors));
                units.Add(generated.GeneratedCode);
            }
            // Guards against a web root with no views, where the compile check below would pass
            // without checking anything.
            Assert.NotEmpty(units);

            // The framework assemblies that the machine web.config gives every page, and the web root's bin.
            var parameters = new CompilerParameters { GenerateInMemory = true };
            parameters.ReferencedAssemblies.AddRange(new[] { "System.dll", "System.Core.dll", "System.Web.dll", "System.Xml.dll", "System.Data.dll", "System.Configuration.dll", "System.Drawing.dll", "Microsoft.CSharp.dll", "System.ComponentModel.DataAnnotations.dll" });
            // Native DLLs in bin cannot be references, so only managed assemblies are passed.
            parameters.ReferencedAssemblies.AddRange(Directory.GetFiles(Path.Combine(web, "bin"), "*.dll").Where(IsManaged).ToArray());
            var results = new CSharpCodeProvider().CompileAssemblyFromDom(parameters, units.ToArray());

            AppDomain.CurrentDomain.AssemblyResolve -= fromBin;
            // Only errors fail the test; warnings are left out of the message.
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)));
        }

        // The details view of an attribute that the element's type does not hold: an architect's combined value, whose
        // editor is on, renders nothing for it, as for any attribute the type lacks.
        [Fact]
        public void AttributeView_CombinedValueTheElementsTypeLacks_RendersNothing()
        {
            var folder = Path.Combine(Path.GetTempPath(), "views-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.CreateFileStorage(Path.Combine(folder, "functions.symx"), noBackup: true);
            // The method gets AT_SCORE as a CombinedValue attribute type, inserted ahead of
            // AT_LINKS, and every Grid view of the rule set becomes a Document view.
            MvcTestHost.Configure(storage, MvcTestHost.METHOD.Replace(@"<AttributeType Key=""AT_LINKS""", @"<AttributeType Key=""AT_SCORE"" DataType=""CombinedValue"" /><AttributeType Key=""AT_LINKS"""),
                MvcTestHost.RULE_SET.Replace(@"Type=""Grid""", @"Type=""Document"""));
            MvcTestHost.AddFunctions(storage);
            var architect = MvcTestHost.User(storage, "architect", "ATX_ROLE_ARCHITECT");
            // Returns what puts the system administration application back; it runs in the finally
            // block, whatever the test does.
            var restore = MvcTestHost.UseAsSystemAdministration(storage, folder);
            try
            {
                using (ThreadManager.CreateCurrentThreadContext())
                using (var context = MvcTestHost.Context(storage))
                {
                    MvcTestHost.SignIn(context, architect);
                    var facet = context.Facets["Functions"];
                    var token = new ContextToken(context, Role.Architect, context.Storage.LoadByOriginKey<IUser>(architect), facet, facet.DefaultFacetView);
                    var attribute = new Base.Framework.FrameworkServices.Configuration.Attribute { Key = "AT_SCORE" };
                    // The property grid group is built over the stored "order" item, and it
                    // supplies the view data for the attribute.
                    var group = new PropertyGridGroupModel(token, new FacetViewGroup(Enumerable.Empty<FacetViewProperty>(), new GroupDefinition { Key = "General" }), ProxyBase.Get(context, context.Storage.LoadByOriginKey<IItem>("order")));
                    var viewData = group.CreateViewDictionary(attribute);
                    viewData.Model = attribute;
                    var controller = MvcTestHost.Controller(new DetailsController(), context, architect, "Details", "Attribute", new { data = "architect", lcid = "1033" }, null, null);
                    var http = new MvcTestHost.FakeHttpContext(controller.HttpContext.User, new PageRequest(), null);
                    var writer = new StringWriter();
                    // Proves the editor is on, so an empty rendering cannot be put down to a
                    // disabled editor.
                    Assert.False(group.IsEditorDisabled);

                    // Renders the Razor-generated class of the view directly, without a view
                    // engine lookup; NoView stands in as the context's view.
                    new PrecompiledMvcView("~/Areas/BasePlugin/Views/Details/Attribute.cshtml", null, typeof(ASP._Areas_BasePlugin_Views_Details_Attribute_cshtml), false)
                        .Render(new ViewContext(new ControllerContext(http, controller.RouteData, controller), new MvcTestHost.NoView(), viewData, new TempDataDictionary(), writer), writer);

                    Assert.Equal("", writer.ToString().Trim());
                }
            }
            finally
            {
                restore();
                storage.Dispose();
                // A folder that cannot be deleted is left in the temp path rather than failing the
                // test.
                try { Directory.Delete(folder, true); } catch (IOException) { }
            }
        }

        // The namespaces of the system.web.webPages.razor section in the web.config nearest to the view.
        private static IEnumerable<string> RazorNamespaces(string web, string folder)
        {
            // Climbs from the view's folder up to the web root itself, while the path is no
            // shorter than the root's; the first web.config with the razor section wins, and
            // parent files are not merged in.
            for (; folder.Length >= web.Length; folder = Path.GetDirectoryName(folder))
            {
                var config = Path.Combine(folder, "web.config");
                var razor = File.Exists(config) ? XDocument.Load(config).Root.Element("system.web.webPages.razor") : null;
                if (razor != null)
                {
                    return razor.Descendants("namespaces").Elements("add").Select(a => (string)a.Attribute("namespace"));
                }
            }
            // No such section anywhere up to the root means no namespaces are added to the host.
            return Enumerable.Empty<string>();
        }

        // A request as the page asks it: a remote one.
        private sealed class PageRequest : HttpRequestBase
        {
            public override bool IsLocal => false;
        }

        private static bool IsManaged(string file)
        {
            try
            {
                // Throws BadImageFormatException for files that are not managed assemblies, which
                // is how native DLLs are told apart.
                AssemblyName.GetAssemblyName(file);
                return true;
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }
    }
}
