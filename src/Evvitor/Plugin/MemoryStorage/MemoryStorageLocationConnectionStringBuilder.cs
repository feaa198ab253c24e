/*
 * Collects the directory and name of a storage location as two plain string settings kept in the
 * base builder's value store. Their attributes mark Directory for folder selection and make both
 * update on each property change.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Plugin.MemoryStorage.Properties;

namespace Evvitor.Plugin.MemoryStorage
{
    public class MemoryStorageLocationConnectionStringBuilder : StorageConnectionStringBuilder
    {
        [LocalizedDisplayName(typeof(Resources), "Directory")]
        [DataType(Evvitor.Base.Framework.Method.AttributeDataType.SingleLineText)]
        [SpecializedSinglelineTextDataType(SpecializedSinglelineTextDataTypeAttribute.Type.FolderSelection)]
        [UpdateSourceTrigger(UpdateSourceTriggerAttribute.Trigger.PropertyChanged)]
        public string Directory
        {
            // Returns whatever was last stored. No path is built and no check is run, unlike the
            // single-file builder.
            get { return GetValue(() => Directory); }
            set { SetValue(() => Directory, value); }
        }

        [LocalizedDisplayName(typeof(Resources), "Name")]
        [DataType(Evvitor.Base.Framework.Method.AttributeDataType.SingleLineText)]
        [UpdateSourceTrigger(UpdateSourceTriggerAttribute.Trigger.PropertyChanged)]
        public string Name
        {
            get { return GetValue(() => Name); }
            set { SetValue(() => Name, value); }
        }
    }
}
