/*
 * Deletes folders named after entities. FolderFormat is formatted against each entity and the
 * application context to give a path, and that folder is deleted when the path is a folder path
 * and the folder exists. It runs over every entity of a storage or over a single entity, and does
 * nothing without a valid context offering a file-system behaviour.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.Services;

    public class FileSystemDropFolder : ConverterEntry, IApplicationObject
    {
        [XmlAttribute]
        public string FolderFormat { get; set; }

        /// <summary>
        /// Excluded from XML; must be assigned with a valid Context before any folder can be
        /// dropped.
        /// </summary>
        [XmlIgnore]
        public ApplicationLayerStorage Storage { get; set; }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            IEnumerable<IEntity> entities = context.GetAllEntities();
            if (entities.IsEmpty())
            {
                return false;
            }

            if (!this.IsValid(out IFileSystemBehaviour fileSystem))
            {
                return false;
            }

            // True once any folder delete succeeds; the remaining entities are still processed.
            var result = false;
            foreach (IEntity entity in entities)
            {
                if (this.PerformDrop(entity, fileSystem))
                {
                    result = true;
                }
            }

            return result;
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (!this.IsValid(out IFileSystemBehaviour fileSystem))
            {
                return false;
            }

            return this.PerformDrop(context, fileSystem);
        }

        /// <summary>
        /// Sets fileSystem only when Storage, Context, context validity and the behaviour all hold;
        /// otherwise it stays null and false is returned.
        /// </summary>
        private bool IsValid(out IFileSystemBehaviour fileSystem)
        {
            fileSystem = null;
            if (this.Storage == null || this.Storage.Context == null || !this.Storage.Context.IsValid)
            {
                return false;
            }

            fileSystem = this.Storage.Context.Behaviours.FileSystemBehaviour;
            return fileSystem != null;
        }

        private bool PerformDrop(IEntity entity, IFileSystemBehaviour fileSystem)
        {
            string folderName = entity.Format(this.FolderFormat, this.Storage.Context);

            // A path that is not a folder path, or that names no existing folder, gives false
            // without a delete.
            if (!fileSystem.IsFolderPath(folderName))
            {
                return false;
            }

            if (!fileSystem.FolderExists(folderName))
            {
                return false;
            }

            return fileSystem.DeleteFolder(folderName);
        }
    }
}
