/*
 * Keeps the settings for a new symx storage file. The Filename setter turns the typed name into a
 * full path under the common application data folder and checks it on every assignment. The result
 * of that check is kept as ValidationError text, and IsValid is read from that text.
 */
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.ComponentModel;
using Evvitor.Plugin.MemoryStorage.Properties;
using System;
using System.IO;
using System.Linq;

namespace Evvitor.Plugin.MemoryStorage
{
    public class MemoryStorageConnectionStringBuilder : StorageConnectionStringBuilder
    {
        /// <summary>
        /// Backing field for ValidationError; null or whitespace means the last filename passed
        /// every check.
        /// </summary>
        private string _validationError;

        [LocalizedDisplayName(typeof(Resources), "Filename")]
        [DataType(Evvitor.Base.Framework.Method.AttributeDataType.SingleLineText)]
        [UpdateSourceTrigger(UpdateSourceTriggerAttribute.Trigger.PropertyChanged)]
        public string Filename
        {
            get
            {
                // The stored value is the full path built by the setter, so the getter strips
                // folder and extension; "plan" is stored as ".../EvvitorSuite/Storage/plan.symx"
                // and read back as "plan".
                var filename = GetValue(() => Filename);
                return filename == null ? null : Path.GetFileNameWithoutExtension(filename);
            }
            set
            {
                if (!MemoryStorageProvider.ContainsInvalidFilenameCharacters(value))
                {
                    // A value that already ends in ".symx" (any case) is kept as it is, and any
                    // other value gets the extension added: "Plan.SYMX" stays, "plan" becomes
                    // "plan.symx".
                    SetValue(() => Filename, Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"EvvitorSuite\\Storage"), Path.GetExtension(value).Equals(".symx", StringComparison.InvariantCultureIgnoreCase) ? value : string.Format("{0}.symx", value)));
                    // Cleared before the existence test, so an error left by an earlier value does
                    // not outlive a value that is now valid.
                    ValidationError = null;
                    // Reads the stored full path, because the Filename getter returns only the
                    // bare name and could not find the file.
                    if (File.Exists(GetValue(() => Filename)))
                    {
                        ValidationError = string.Format(Resources.FilenameAlreadyExists, Filename);
                    }
                }
                else
                {
                    // On bad characters the stored value stays as it was. The message lists ';'
                    // and '=' together with the system's invalid file name characters.
                    ValidationError = string.Format(Resources.FilenameInvalidCharacters, string.Join(" ", new char[] { ';', '=' }.Union(Path.GetInvalidFileNameChars())));
                }
            }
        }

        public override bool IsValid
        {
            get
            {
                return string.IsNullOrWhiteSpace(ValidationError);
            }
        }

        [LocalizedDisplayName(typeof(Resources), "ValidationError")]
        [DataType(Evvitor.Base.Framework.Method.AttributeDataType.SingleLineText)]
        [SpecializedSinglelineTextDataType(SpecializedSinglelineTextDataTypeAttribute.Type.Error)]
        public string ValidationError
        {
            get { return _validationError; }
            private set
            {
                // The callback raises a notification for IsValid as well, since IsValid is
                // computed from this text.
                SetAndNotifyIfChanged(nameof(ValidationError), ref _validationError, value, oldValue => Notify(nameof(IsValid)));
            }
        }
    }
}
