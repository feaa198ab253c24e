using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
    /// <summary>
    /// Class representing the task behaviour setting of the current context. Extends <see cref="BehaviourSetting"/>
    /// </summary>
    public class TaskBehaviourSetting : BehaviourSetting
    {
        /// <summary>
        /// Default constructor for <see cref="TaskBehaviourSetting"/>.
        /// </summary>
        public TaskBehaviourSetting()
        {
            // Types is keyed by Key and built after OrderedTypes is initialized; a duplicate key
            // could not coexist in the dictionary.
            this.Types = OrderedTypes.CreateDictionary(t => t.Key);
        }

        /// <summary>
        /// Gets the task types in their configured order.
        /// </summary>
        [XmlArray("Types", Order = 10)]
        [XmlArrayItem("Type")]
        public SyncableLinkedList<TaskType> OrderedTypes { get; } = new SyncableLinkedList<TaskType>();

        /// <summary>
        /// Gets the available tasks.
        /// </summary>
        [XmlIgnore]
        public ReadOnlyDictionary<string, TaskType> Types
        {
            get;
        }
    }
}
