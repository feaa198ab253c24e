using System;
using Evvitor.Base.Framework.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Serialization
{

    /// <summary>
    /// Attaches a DotNetDataContractSerializer to a class, optionally with a fixed root element
    /// name and namespace; GetSerializer hands back the one instance created for each attribute
    /// object, so all uses of that attribute share its settings.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class DotNetDataContractSerializerAttribute : BaseSerializerAttribute
    {
        private DotNetDataContractSerializer serializer;

        public DotNetDataContractSerializerAttribute()
        {
            this.serializer = new DotNetDataContractSerializer();
        }

        public DotNetDataContractSerializerAttribute(string rootname, string xmlns)
            : this()
        {
            this.serializer.RootName = rootname;
            this.serializer.XmlNamespace = xmlns;
        }

        protected override ISerializer GetSerializer()
        {
            return this.serializer;
        }
    }
}
