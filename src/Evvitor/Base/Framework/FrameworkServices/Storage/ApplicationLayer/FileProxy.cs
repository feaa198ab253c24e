/*
 * Wraps a file in an entity proxy for the application-layer storage. Getters and GetData read
 * directly from the wrapped file. Every setter and SetData go through the base class's TrySet,
 * passing an expression that selects the member and an action that writes to the wrapped file.
 */
using System.Linq.Expressions;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer
{
    internal class FileProxy : EntityProxy, IFile
    {
        #region Constructors

        public FileProxy(ApplicationLayerStorage storage, IFile file)
            : base(storage, file)
        {
            OriginalFile = file;
        }

        #endregion

        #region IFile Members

        public string Extension
        {
            get => OriginalFile.Extension;
            set => TrySet(() => Extension, () => OriginalFile.Extension = value);
        }

        public string MimeType
        {
            get => OriginalFile.MimeType;
            set => TrySet(() => MimeType, () => OriginalFile.MimeType = value);
        }

        public string Name
        {
            get => OriginalFile.Name;
            set => TrySet(() => Name, () => OriginalFile.Name = value);
        }

        public override string Type
        {
            get => OriginalFile.Type;
            set => TrySet(() => Type, () => OriginalFile.Type = value);
        }

        public byte[] GetData()
        {
            return OriginalFile.GetData();
        }

        public void SetData(byte[] data)
        {
            // Unlike the property setters, the selector expression here refers to the data
            // parameter rather than a member of the file.
            TrySet(() => data, () => OriginalFile.SetData(data));
        }

        #endregion

        #region Properties

        /// <summary>
        /// This is the same file object handed to the base constructor, kept here so the IFile
        /// members can reach it.
        /// </summary>
        internal IFile OriginalFile { get; }

        #endregion
    }
}
