using System.Collections.Generic;
using System.Linq;

namespace Evvitor.Base.Framework.Utilities;

/// <summary>
/// A named series of chart items, each a label with a value and, where it stands for an element,
/// that element's origin key.
/// </summary>
public class DataSeries
{
    public DataSeries()
        : this(null, Enumerable.Empty<Item>())
    {
    }

    public DataSeries(string name, IEnumerable<Item> items)
    {
        Name = name;
        Items = items.ToList();
    }

    public string Name { get; }

    public IList<Item> Items { get; }

    public class Item
    {
        public Item(string name, double value, string originKey = null)
        {
            Name = name;
            Value = value;
            OriginKey = originKey;
        }

        public string Name { get; }

        public double Value { get; }

        public string OriginKey { get; }
    }
}
