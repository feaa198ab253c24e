/*
 * Decides whether two entities count as the same during import, using a list of type mappings read
 * from XML. ImportMappings finds the mapping for an entity type through a dictionary it builds
 * from TypeMappings on first use. It then hands the comparison to that ImportTypeMapping. Two
 * entities match only when both have the same type, that type has a mapping, and every filter
 * attribute compares equal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Utilities;

namespace Evvitor.Plugin.GarleTo.SelectionExporterImporter;

public class ImportMappings
{
    /// <summary>
    /// Built once from TypeMappings on the first lookup and reused afterwards; ToDictionary throws
    /// if two mappings share the same Type.
    /// </summary>
    private Dictionary<string, ImportTypeMapping> _mappingDict;
    [XmlElement("TypeMapping")]
    public List<ImportTypeMapping> TypeMappings { get; } = [];

    internal bool ContainsType(string type)
    {
        if (type == null)
        {
            return false;
        }

        _mappingDict ??= TypeMappings?.ToDictionary(m => m.Type);
        if (_mappingDict == null || !_mappingDict.ContainsKey(type))
        {
            return false;
        }

        return true;
    }

    internal bool IsMatch(IEntity entity1, IEntity entity2)
    {
        if (entity1 == null || entity1.Type == null)
        {
            return false;
        }
        if (entity2 == null || entity2.Type == null)
        {
            return false;
        }
        if (!entity1.Type.Equals(entity2.Type))
        {
            return false;
        }
        _mappingDict ??= TypeMappings?.ToDictionary(m => m.Type);
        if (_mappingDict == null || !_mappingDict.ContainsKey(entity1.Type))
        {
            return false;
        }
        return _mappingDict[entity1.Type].IsMatch(entity1, entity2);
    }
}

public class ImportTypeMapping
{
    private string _type = string.Empty;

    [XmlAttribute]
    public string Type
    {
        get => _type;
        set => _type = value ?? string.Empty;
    }

    [XmlElement("Filter")]
    public List<KeyValueSetting> Filters { get;  } = [];

    internal bool IsMatch(IEntity entity1, IEntity entity2)
    {
        if (!_type.Equals(entity1.Type))
        {
            return false;
        }
        if (!_type.Equals(entity2.Type))
        {
            return false;
        }
        foreach (var filter in Filters)
        {
            var value1 = entity1.GetAttributeValue(filter.Name, filter.Culture);
            var value2 = entity2.GetAttributeValue(filter.Name, filter.Culture);
            // Each filter reads the attribute by Name and Culture from both entities. Two null
            // values count as equal, while exactly one null value fails the match. With no
            // filters, any two entities of the mapped type match.
            if (value1 != null)
            {
                if (!value1.Equals(value2))
                {
                    return false;
                }
            }
            else if (value2 != null)
            {
                return false;
            }
        }
        return true;
    }
}
