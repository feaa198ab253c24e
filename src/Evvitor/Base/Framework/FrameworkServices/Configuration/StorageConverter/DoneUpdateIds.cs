using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.StorageConverter
{
    /// <summary>
    /// The ids of the converter entries (update steps) that have run on a storage, kept as a storage
    /// object so that a converter run skips the steps already done and a storage copy keeps the target's
    /// own record.
    /// </summary>
    public class DoneUpdateIds
    {
        public DoneUpdateIds()
        {
        }

        public DoneUpdateIds(IEnumerable<string> ids)
        {
            foreach (var id in ids)
            {
                Add(id);
            }
        }

        [XmlElement("Id")]
        public List<string> Ids { get; } = new List<string>();

        public bool Contains(string id)
        {
            return Ids.Contains(id);
        }

        /// <summary>
        /// Records a step as done; a step is recorded once.
        /// </summary>
        public void Add(string id)
        {
            if (!Contains(id))
            {
                Ids.Add(id);
            }
        }

        /// <summary>
        /// Forgets the steps that the converter no longer has; true when any was forgotten.
        /// </summary>
        public bool RemoveNotFoundIds(Converter converter)
        {
            var known = new HashSet<string>(converter.OrderedEntries.Select(e => e.Id));
            return Ids.RemoveAll(id => !known.Contains(id)) > 0;
        }
    }
}
