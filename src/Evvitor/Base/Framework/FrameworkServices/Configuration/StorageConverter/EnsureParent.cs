/*
 * Gives a parentless item or diagram a parent folder: either the first root folder or a newly
 * created folder under it that takes the entity's names. Entities that already have a parent are
 * left alone and report false.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// Ensures the context has a parent.
    /// </summary>
    public class EnsureParent : ConverterEntry
    {
        /// <summary>
        /// Gets or sets a value indicating whether the root folder should be used as new parent.
        /// </summary>
        [XmlAttribute]
        [System.ComponentModel.DefaultValue(false)]
        public bool UseRootFolder { get; set; }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            // Parents only exist for entities, so the storage-level entry point refuses to run.
            throw new NotSupportedException("This operation is not supported on storage (root) level.");
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (context is IItem item)
            {
                // Already parented: no change, reported as false.
                if (item.Parent != null)
                    return false;
                // `FirstOrDefault` yields null when the storage has no root folders, leaving the
                // parent unset while still returning true.
                if (UseRootFolder)
                    item.Parent = item.Storage.GetRootFolders().FirstOrDefault();
                else
                    item.Parent = CreateParent(item);
                return true;
            }
            if (context is IDiagram diagram)
            {
                if (diagram.Parent != null)
                    return false;
                if (UseRootFolder)
                    diagram.Parent = diagram.Storage.GetRootFolders().FirstOrDefault();
                else
                    diagram.Parent = CreateParent(diagram);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates a folder under the first root folder and copies every culture's `AT_NAME` from
        /// the entity onto it.
        /// </summary>
        private IFolder CreateParent(IEntity entity)
        {
            IStorage storage = entity.Storage;
            IFolder result = storage.CreateTransientFolder();
            result.Parent = storage.GetRootFolders().FirstOrDefault();

            // The folder is stored before its name attributes are set.
            storage.StoreWithDependencies(result);

            foreach (IAttribute attribute in entity.GetAttributes(new[] { "AT_NAME" })) {
                // Name values that `TryCast<string>` does not turn into a non-blank string are
                // skipped, so the folder gets no name in that culture.
                if (!string.IsNullOrWhiteSpace(attribute.Value.TryCast<string>())) {
                    result.SetAttributeValue("AT_NAME", attribute.Culture, attribute.Value);
                }
            }
            return result;
        }
    }
}
