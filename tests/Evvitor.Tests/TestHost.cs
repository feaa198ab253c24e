using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Runtime.CompilerServices;
using Evvitor.Base.WebUtilities;

namespace Evvitor.Tests
{
    // The framework reads its settings through WebConfigurationManager, which on Mono replaces the process's
    // configuration system with the web one; outside a web host that one fails on every later read (XmlSerializer,
    // MemoryCache ...). Give it the application paths a web host sets, so it reads the test folder's configuration.
    internal static class TestHost
    {
        [ModuleInitializer]
        internal static void SetWebApplicationPaths()
        {
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
        }

        // The system administration application's context as it is now, field by field; the action puts it back so. The
        // program never closes a context but to dispose it for good, and closing it or SetStorage(null) would keep what
        // its storage's configuration compiled (strings, help, rules).
        internal static Action KeepSysAdminContext()
        {
            var context = WebApplication.SysAdminApplication.StorageContext;
            var fields = new List<(FieldInfo Field, object Value)>();
            for (var type = context.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    fields.Add((field, field.GetValue(context)));
                }
            }
            return () => fields.ForEach(f => f.Field.SetValue(context, f.Value));
        }

        // The hash of the configuration template in the file (its package's part hash.sha1; without a file, a package
        // that holds only the hash), which a storage made from the template keeps as "SHA1Hash": compiling the storage's
        // context finds an unchanged template by the same hash and does not load it again.
        internal static string WriteTemplateHash(string path, string hash)
        {
            using (var package = Package.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            using (var writer = new StreamWriter(package.CreatePart(PackUriHelper.CreatePartUri(new Uri("hash.sha1", UriKind.Relative)), "text/plain").GetStream()))
            {
                writer.Write(hash);
            }
            return path;
        }
    }
}
