/*
 * Holds a resource reference whose four properties serialize as XML attributes; ToString turns it
 * into a filename, either the bare Locator or the name that the current context's file protocol,
 * found by FileProtocolKey, gives for it.
 */
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.Utilities
{
    public struct Link
    {
        [XmlAttribute]
        public string FileProtocolKey { get; set; }

        [XmlAttribute]
        public string Locator { get; set; }

        [XmlAttribute]
        public string MimeType { get; set; }

        [XmlAttribute]
        public string Title { get; set; }
        
        public override string ToString()
        {
            // A blank key returns Locator unchanged; a key with no resolvable protocol yields an
            // empty string, not Locator.
            return string.IsNullOrWhiteSpace(FileProtocolKey) ? Locator : (GetFileProtocols()?.GetProtocolFilename(Locator) ?? string.Empty);
        }

        private IFileProtocol GetFileProtocols()
        {
            var context = FrameworkServices.Services.ServiceLocator.Current.GetService<IContextService>()?.Current;
            return context != null && context.FileProtocols.Settings.ContainsKey(FileProtocolKey) && context.FileProtocols.Settings[FileProtocolKey] is FileProtocolSetting fileProtocolSetting ? fileProtocolSetting.GetInstance() : (IFileProtocol)null;
        }
    }
}
