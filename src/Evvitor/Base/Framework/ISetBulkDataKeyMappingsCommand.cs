/*
 * Command carrying a list of key mappings. Each mapping names an entity type, as a string and as a
 * Type, and its key attribute type strings. The setters are internal, so only this assembly can
 * fill a mapping.
 */
using System;
using System.Collections.Generic;

namespace Evvitor.Base.Framework
{
    public interface ISetBulkDataKeyMappingsCommand : ICommandArgs
    {
        List<KeyMapping> KeyMappings { get; }

        public class KeyMapping
        {
            public string EntityTypeString { get; internal set; }
            public Type EntityType { get; internal set; }
            public List<string> KeyAttributeTypeStrings { get; internal set; }
        }
    }
}
