using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;
using System.Diagnostics;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Storage.BulkOperations
{
    /// <summary>
    /// implements a storable object for bulk operations
    /// </summary>
    [DebuggerDisplay("{DebugerDisplay,nq}")]
    public abstract class BulkStorable : NotifyPropertyChangedBase, IStorable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BulkStorable"/> class.
        /// </summary>
        public BulkStorable()
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BulkStorable"/> class.
        /// </summary>
        /// <param name="storage">The storage.</param>
        public BulkStorable(BulkData storage)
        {
            // New storables start transient until they are marked persistent.
            this.BulkData = storage;
            this.IsPersistent = false;
        }

        /// <summary>
        ///   Gets or sets the persistency flag
        /// </summary>
        [XmlIgnore]
        public bool IsPersistent { get; set; }

        /// <summary>
        ///   Gets or sets a flag indicating whether the destination is considered transient/temporary
        ///   i.e. won't by saved when requested at the data source
        /// </summary>
        [XmlIgnore]
        public bool IsTransient
        {
            get
            {
                // IsTransient is the inverse of IsPersistent, so setting either one changes both.
                return !IsPersistent;
            }
            set
            {
                IsPersistent = !value;
            }
        }

        /// <summary>
        ///   Gets the primary key describing the destination relative to the storage
        /// </summary>
        [XmlIgnore]
        public IPrimaryKey PrimaryKey
        {
            get
            {
                return this.BulkPrimaryKey;
            }
        }

        /// <summary>
        ///   Gets the storage reference
        /// </summary>
        [XmlIgnore]
        public IStorage Storage
        {
            get
            {
                return this.BulkData;
            }
        }

        /// <summary>
        /// Gets or sets the bulk data.
        /// </summary>
        /// <value>
        /// The bulk data storage reference.
        /// </value>
        [XmlIgnore]
        public BulkData BulkData { get; set; }

        /// <summary>
        /// Gets the bulk primary key.
        /// </summary>
        /// <value>
        /// The bulk primary key.
        /// </value>
        [XmlIgnore]
        internal abstract BulkPrimaryKey BulkPrimaryKey { get; }

        /// <summary>
        /// Gets the debug display.
        /// </summary>
        /// <value>The debug display.</value>
        private string DebugerDisplay
        {
            get
            {
                // The debugger display relies on the derived type's BulkPrimaryKey.
                return this.BulkPrimaryKey.ToKeyString();
            }
        }
    }
}
