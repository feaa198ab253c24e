/*
 * Holds the text editor's macros and mentions as ordered, serialized lists and exposes lookup
 * dictionaries built over them in the constructor. GetMacros picks the macros for the data
 * culture, and GetMentionCandidates asks a mention's provider for candidates.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.Serialization;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.Configuration.Editor
{
  [XmlRoot("TextEditor", Namespace = NamespaceUriConstants.V3, IsNullable = true)]
  [XmlType(Namespace = NamespaceUriConstants.V3)]
  [DotNetFrameworkXmlSerializer(true)]
  public class TextEditor : IApplicationObject
  {
    private ApplicationLayerStorage _storage;

    [XmlArray("Macros")]
    [XmlArrayItem("Macro")]
    public SyncableLinkedList<KeyValueSetting> OrderedMacros { get; } =
      new();

    /// <summary>
    /// For performance and easy of use we will also have an un-ordered list of fast access dictionaries.
    /// </summary>
    public TextEditor()
    {
      // Mentions are looked up case-insensitively by Key and by Character. Macros are grouped,
      // because one name can occur in several cultures.
      Mentions = _orderedMentions.CreateDictionary(e => e.Key, StringComparer.OrdinalIgnoreCase);
      MentionsByCharacter = _orderedMentions.CreateDictionary(e => e.Character, StringComparer.OrdinalIgnoreCase);
      MacrosByName = OrderedMacros.CreateGroupedDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
      MacrosByCulture = OrderedMacros.CreateGroupedDictionary(e => e.Culture);
    }

    [XmlIgnore]
    public ReadOnlyDictionary<CultureInfo, IEnumerable<KeyValueSetting>> MacrosByCulture { get; private set; }

    [XmlIgnore]
    public ReadOnlyDictionary<string, IEnumerable<KeyValueSetting>> MacrosByName { get; private set; }

    [XmlIgnore]
    public ReadOnlyDictionary<string, Mention> Mentions { get; private set; }

    [XmlIgnore]
    public ReadOnlyDictionary<string, Mention> MentionsByCharacter { get; private set; }

    [XmlArray("Mentions")]
    [XmlArrayItem("Mention")]
    public SyncableLinkedList<Mention> OrderedMentions
    {
      get { return _orderedMentions; }
    }

    private readonly SyncableLinkedList<Mention>
      _orderedMentions = new();

    /// <inheritdoc />
    [XmlIgnore]
    public ApplicationLayerStorage Storage
    {
      get { return _storage; }
      // The storage context, or null, is pushed into each mention currently in the list.
      set
      {
        _storage = value;
        foreach (var mention in _orderedMentions)
          mention.Context = _storage?.Context;
      }
    }

    /// <summary>
    /// Uses the data culture's exact macros if there are any, otherwise those of its two-letter
    /// neutral culture, and then appends the invariant ones. Example: for de-CH with only de and
    /// invariant groups, the result is the de macros plus the invariant macros. A name that occurs
    /// in both chosen groups makes ToDictionary throw.
    /// </summary>
    public IDictionary<string, string> GetMacros()
    {
      var dataCulture = ExternalServices.GetDataCulture();
      var dataMacros = new List<KeyValueSetting>();
      if (MacrosByCulture.ContainsKey(dataCulture))
      {
        foreach (var format in MacrosByCulture[dataCulture])
          dataMacros.Add(format);
      }
      else if (MacrosByCulture.ContainsKey(CultureInfo.GetCultureInfo(dataCulture.TwoLetterISOLanguageName)))
      {
        foreach (var format in MacrosByCulture[CultureInfo.GetCultureInfo(dataCulture.TwoLetterISOLanguageName)])
          dataMacros.Add(format);
      }

      if (MacrosByCulture.ContainsKey(CultureInfo.InvariantCulture))
      {
        foreach (var format in MacrosByCulture[CultureInfo.InvariantCulture])
          dataMacros.Add(format);
      }

      return dataMacros.ToDictionary(m => m.Name, m => m.Value);
    }

    /// <summary>
    /// Returns an empty sequence for an unknown key, a null mention or provider, or a null proxy.
    /// The first limit candidates, in the order the provider gives them, are kept and then sorted
    /// by title.
    /// </summary>
    public IEnumerable<MentionCandidate> GetMentionCandidates(ProxyBase proxy, string mentionKey, string filter, int limit = 25)
    {
      if (!Mentions.ContainsKey(mentionKey))
        return Enumerable.Empty<MentionCandidate>();

      var mention = Mentions[mentionKey];
      var mentionProvider = mention?.GetInstance();
      if (mention == null || mentionProvider == null)
        return Enumerable.Empty<MentionCandidate>();

      if (proxy == null)
        return Enumerable.Empty<MentionCandidate>();

      return mentionProvider
        .Get(mention, filter, proxy)
        .Take(limit)
        .OrderBy(m => m.Title);
    }

    /// <summary>
    /// Maps each mention key to its trigger character; a duplicate key makes ToDictionary throw.
    /// </summary>
    public IDictionary<string, string> GetMentions() => _orderedMentions.ToDictionary(m => m.Key, m => m.Character);
  }
}
