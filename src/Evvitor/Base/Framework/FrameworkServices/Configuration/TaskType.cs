using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Describes the types of task that can be used in the task creation dialog
    /// </summary>
    public class TaskType
    {
        /// <summary>
        /// Set only by the parameterless constructor used by the XML serializer.
        /// </summary>
        private readonly TaskType _default;

        /// <summary>
        /// Constructor for a new <see cref="TaskType"/>
        /// </summary>
        public TaskType()
        {
            // Calls the two-argument constructor, never this one, so it does not recurse.
            this._default = new TaskType("Default", "Default");
        }

        /// <summary>
        /// Constructor for a new <see cref="TaskType"/>
        /// </summary>
        /// <param name="key">The key distinguishing this task type.</param>
        /// <param name="settingKey">The key of the task setting.</param>
        public TaskType(string key, string settingKey)
        {
            // A blank key becomes "Default"; a blank setting key falls back to the resolved Key,
            // so ("x", "") gives SettingKey "x".
            this.Key = string.IsNullOrWhiteSpace(key) ? "Default" : key;
            this.SettingKey = string.IsNullOrWhiteSpace(settingKey) ? this.Key : settingKey;
        }

        /// <summary>
        /// Get a new default Task Type
        /// </summary>
        [XmlIgnore]
        public static TaskType Default
        {
            get
            {
                // Returns a fresh instance on every read, so callers may change it without
                // affecting others.
                return new TaskType("Default", "Default");
            }
        }

        /// <summary>
        /// The key used in the task setting dictionary to distinguish tasks
        /// </summary>
        [XmlAttribute("Key")]
        public string Key { get; set; }

        /// <summary>
        /// The key of the tasksetting class id.
        /// </summary>
        [XmlAttribute("SettingKey")]
        public string SettingKey { get; set; }
    }
}
