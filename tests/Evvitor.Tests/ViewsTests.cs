using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Razor;
using System.Xml.Linq;
using Microsoft.CSharp;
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
                web = Path.GetDirectoryName(web.TrimEnd('/'));
            }
            web = Path.Combine(web, "Evvitor.Web");

            // The Razor host of MVC needs System.Web.WebPages.Razor, which only the web root's bin holds.
            ResolveEventHandler fromBin = (s, e) =>
            {
                var dll = Path.Combine(web, "bin", new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(dll) ? Assembly.LoadFrom(dll) : null;
            };
            AppDomain.CurrentDomain.AssemblyResolve += fromBin;
            var hostType = Type.GetType("System.Web.Mvc.Razor.MvcWebPageRazorHost, System.Web.Mvc", true);
            var units = new List<CodeCompileUnit>();
            var views = Directory.GetFiles(web, "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".cshtml", StringComparison.OrdinalIgnoreCase))
                .Where(f => !f.Contains("/bin/") && !f.Contains("/obj/"));
            foreach (var file in views)
            {
                var host = (RazorEngineHost)Activator.CreateInstance(hostType, "~" + file.Substring(web.Length), file);
                foreach (var ns in RazorNamespaces(web, Path.GetDirectoryName(file)))
                {
                    host.NamespaceImports.Add(ns);
                }
                host.DefaultNamespace = "ASP";
                host.DefaultClassName = "View" + units.Count;
                GeneratorResults generated;
                using (var reader = new StreamReader(file))
                {
                    generated = new RazorTemplateEngine(host).GenerateCode(reader);
                }
                Assert.True(generated.Success, file + ": " + string.Join("; ", generated.ParserErrors));
                units.Add(generated.GeneratedCode);
            }
            Assert.NotEmpty(units);

            // The framework assemblies that the machine web.config gives every page, and the web root's bin.
            var parameters = new CompilerParameters { GenerateInMemory = true };
            parameters.ReferencedAssemblies.AddRange(new[] { "System.dll", "System.Core.dll", "System.Web.dll", "System.Xml.dll", "System.Data.dll", "System.Configuration.dll", "System.Drawing.dll", "Microsoft.CSharp.dll", "System.ComponentModel.DataAnnotations.dll" });
            parameters.ReferencedAssemblies.AddRange(Directory.GetFiles(Path.Combine(web, "bin"), "*.dll").Where(IsManaged).ToArray());
            var results = new CSharpCodeProvider().CompileAssemblyFromDom(parameters, units.ToArray());

            AppDomain.CurrentDomain.AssemblyResolve -= fromBin;
            Assert.False(results.Errors.HasErrors, string.Join("\n", results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning)));
        }

        // The namespaces of the system.web.webPages.razor section in the web.config nearest to the view.
        private static IEnumerable<string> RazorNamespaces(string web, string folder)
        {
            for (; folder.Length >= web.Length; folder = Path.GetDirectoryName(folder))
            {
                var config = Path.Combine(folder, "web.config");
                var razor = File.Exists(config) ? XDocument.Load(config).Root.Element("system.web.webPages.razor") : null;
                if (razor != null)
                {
                    return razor.Descendants("namespaces").Elements("add").Select(a => (string)a.Attribute("namespace"));
                }
            }
            return Enumerable.Empty<string>();
        }

        private static bool IsManaged(string file)
        {
            try
            {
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
