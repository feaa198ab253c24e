/*
 * Deletes files named after entities. For each entity, FileNameFormat is formatted against the
 * entity and the application context to give a path, and the file there is deleted if that path is
 * a file path and the file exists. Nothing happens without a valid application context that offers
 * a file-system behaviour.
 */
namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    using System.Collections.Generic;
    using System.Xml.Serialization;
    using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
    using Evvitor.Base.Framework.Services;

    public class FileSystemDropFile : ConverterEntry, IApplicationObject
    {
        [XmlAttribute]
        public string FileNameFormat { get; set; }

        /// <summary>
        /// Not serialized; Run returns false until this is set with a valid Context.
        /// </summary>
        [XmlIgnore]
        public ApplicationLayerStorage Storage { get; set; }

        public override bool Run(IStorage context, ConverterOptions options)
        {
            IEnumerable<IEntity> entities = context.GetAllEntities();
            // An empty storage returns false before the context is checked.
            if (entities.IsEmpty())
            {
                return false;
            }

            if (!IsValid(out IFileSystemBehaviour fileSystem))
            {
                return false;
            }

            var result = false;
            foreach (IEntity entity in entities)
            {
                if (PerformDrop(entity, fileSystem))
                {
                    result = true;
                }
            }

            return result;
        }

        public override bool Run(IEntity context, ConverterOptions options)
        {
            if (!IsValid(out IFileSystemBehaviour fileSystem))
            {
                return false;
            }

            return PerformDrop(context, fileSystem);
        }

        /// <summary>
        /// True only when Storage, its Context and a file-system behaviour are all present and the
        /// context is valid; PerformDrop reads Storage.Context and relies on this check having
        /// passed.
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
            string fileName = entity.Format(this.FileNameFormat, this.Storage.Context);

            if (!fileSystem.IsFilePath(fileName))
            {
                return false;
            }

            if (!fileSystem.FileExists(fileName))
            {
                return false;
            }

            // The result is whatever the delete reports; a path that is not a file path, or a file
            // that does not exist, gives false with no delete.
            return fileSystem.DeleteFile(fileName);
        }
    }
}
