using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration
{
  /// <summary>
  /// Represents a menu item entrypoint which is always visible if its <see cref="SimpleGroupItem.Visible"/> is set to true.
  /// </summary>
  public class StaticText : SimpleGroupItem
  {
    /// <summary>
    /// Built once in the constructor from the ordered list, keyed case-insensitively; it serves
    /// only as a quick emptiness check before the ordered filters are walked.
    /// </summary>
    [XmlIgnore]
    public ReadOnlyDictionary<string, Evvitor.Base.Framework.Configuration.TypeRef> RequiredAttributeFilters { get; private set; }

    public StaticText()
    {
      RequiredAttributeFilters = OrderedRequiredAttributeFilters.CreateDictionary(f => f.Key, StringComparer.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// An ordered list of context rules for the menu item. The related menu item will only be shown
    /// if all rules of the list are fullfilled.
    /// </summary>
    /// <value>The property value.</value>
    [XmlArray("RequiredAttributeFilters", Order = 10)]
    [XmlArrayItem("Filter")]
    public SyncableLinkedList<Evvitor.Base.Framework.Configuration.TypeRef> OrderedRequiredAttributeFilters { get; } = new SyncableLinkedList<Evvitor.Base.Framework.Configuration.TypeRef>();

    /// <summary>Gets the title, also defined as header value to be displayed in a view.</summary>
    /// <value>Title to be displayed for the item in a view.</value>
    [XmlAttribute("Text")]
    public string Text { get; set; }

    /// <summary>
    /// Returns the resolved configured title for the static text.
    /// </summary>
    /// <param name="proxy">The proxy connected with the command.</param>
    /// <returns>The resolved title</returns>
    public override string GetTitle(ProxyBase proxy)
    {
      // A null title hides the item, so a missing primary entity or an unmet filter keeps the text
      // out of the menu.
      if (!IsValidEntity(proxy.PrimaryEntity))
      {
        return null;
      }
      return Text;
    }

    private bool IsValidEntity(IEntity entity)
    {
      if (entity == null)
      {
        return false;
      }
      if (RequiredAttributeFilters.Count == 0)
      {
        return true;
      }
      // Every filter must match, so a single attribute the entity lacks rejects it; an empty
      // filter list accepts any non-null entity.
      foreach (var requiredFilter in OrderedRequiredAttributeFilters)
      {
        var attributes = entity.GetAttributes(requiredFilter.Key.YieldThis());

        if (attributes.IsEmpty())
        {
          return false;
        }
      }

      return true;
    }
  }
}
