/*
 * Resolves resource names through a supplied ResourceManager. String resources are tried first,
 * then stream resources read as text. The sequence value is fixed at construction and defaults to
 * 100.
 */
using System;
using System.Resources;
using System.IO;
using System.Globalization;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Web.Interfaces
{
    public class ResourceManagerService : IResourceService
    {
        private ResourceManager mgr;

        public ResourceManagerService(ResourceManager mgr, int sequence = 100)
        {
            // The manager is stored without a null check.
            this.mgr = mgr;
            Sequence = sequence;
        }

        public int Sequence
        {
            get;
            private set;
        }

        public string ServiceName
        {
            get { return "Resource Service (Texts from Resource Manager)"; }
        }

        public string Localize(IContext context, string name, CultureInfo culture)
        {
            // GetString throws when name is null and throws InvalidOperationException for a
            // resource that is not a string. Only the latter is caught, so the stream is tried.
            string result = null;
            try
            {
                result = mgr.GetString(name, culture);
            }
            catch (InvalidOperationException) { }

            // This branch also runs when no string resource exists for the name, because GetString
            // returns null in that case.
            if (result == null)
            {
                try
                {
                    // Any failure here, such as a resource that is not a stream, is swallowed and
                    // leaves result null.
                    var stream = mgr.GetStream(name, culture);

                    if (stream != null)
                    {
                        // Disposing the reader also closes the resource stream, and the text is
                        // decoded with StreamReader's default UTF-8 handling.
                        using (var reader = new StreamReader(stream))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
                }
                catch (Exception) { }
            }

            // Null means neither lookup produced text.
            return result;
        }
    }
}
