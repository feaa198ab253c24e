using System;
using System.IO;
using System.Net;
using System.Xml;

namespace DorlaNia.Common.AmlSerialization
{
    /// <summary>
    /// Resolves the DTD that an AML file names in its DOCTYPE (e.g. "ARIS-Export.dtd") to the DTD
    /// shipped in this assembly, so the reader validates against it without reaching the file
    /// system or the network. Nothing else is resolved.
    /// </summary>
    internal sealed class AmlDtdResolver : XmlResolver
    {
        /// <summary>
        /// The manifest name of the embedded DTD.
        /// </summary>
        internal const string DtdResourceName = "DorlaNia.Common.AmlSerialization.ARIS-Export.dtd";

        public override ICredentials Credentials
        {
            set { }
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            if (absoluteUri == null)
            {
                throw new ArgumentNullException(nameof(absoluteUri));
            }
            if (ofObjectToReturn != null && !typeof(Stream).IsAssignableFrom(ofObjectToReturn))
            {
                throw new XmlException("Unsupported entity object type: " + ofObjectToReturn);
            }
            if (!absoluteUri.AbsolutePath.EndsWith(".dtd", StringComparison.OrdinalIgnoreCase))
            {
                throw new XmlException("Only the AML DTD is resolved, not '" + absoluteUri + "'.");
            }

            return typeof(AmlDtdResolver).Assembly.GetManifestResourceStream(DtdResourceName)
                ?? throw new XmlException("The AML DTD resource '" + DtdResourceName + "' is missing.");
        }
    }
}
