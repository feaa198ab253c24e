/*
 * Generates elements with random content beneath a parent proxy, to fill a model with test data. A
 * spawn expression parsed by DebugSpawnRegex, or the explicit constructor, sets how many elements
 * to create and whether to fill attributes, relations and subprocess diagram content. Fake inserts
 * each element in its own committed transaction and hands it to FakeProxy. FakeProxy goes on into
 * related elements and, for subprocess diagrams, into a generated chain of task shapes. Counters
 * of faked proxies, attributes, relations and tasks are shared by all these calls and logged every
 * twentieth proxy.
 */
using Faker;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Framework.FrameworkServices.BusinessObjects.Base
{
  internal class ProxyFaker
  {
    /// <summary>
    /// These counters accumulate over the life of the instance, across every call to Fake, and are
    /// used only by the progress log in Increment.
    /// </summary>
    private int _fakedAttributes;
    private int _fakedProxies;
    private int _fakedRelations;
    private int _fakedTasks;
    /// <summary>
    /// Used only to pick selection values; numeric values come from the Faker library's
    /// RandomNumber.
    /// </summary>
    private readonly Random _random = new Random();

    public ProxyFaker(string spawnExpression)
    {
      DebugSpawnRegex regex = new DebugSpawnRegex();
      Match match = regex.Match(spawnExpression ?? string.Empty);

      IsFakable = match.Success;
      if (IsFakable)
      {
        // COUNT is parsed as an integer. TITLE becomes the name prefix unless ReadFakeConfig
        // consumes it as flags.
        Count = int.Parse(match.Groups["COUNT"].Value);
        Title = match.Groups["TITLE"].Value;
        // Only a title of exactly three 0/1 digits sets the flags. Otherwise all three flags stay
        // false, and only bare named elements are created.
        ReadFakeConfig();
      }

      EventLog = ExternalServices.SystemEventLog;
    }

    /// <summary>
    /// Title is null here, so every element gets a random five-word sentence as its name.
    /// </summary>
    public ProxyFaker(int count, bool shouldFakeAttributes, bool shouldFakeRelations, bool shouldFakeContent,
      IEventLog eventLog)
    {
      Count = count;
      IsFakable = true;
      ShouldFakeAttributes = shouldFakeAttributes;
      ShouldFakeContent = shouldFakeContent;
      ShouldFakeRelations = shouldFakeRelations;
      Title = null;
      EventLog = eventLog;
    }

    public int Count { get; }

    public IEventLog EventLog { get; }

    public bool IsFakable { get; }

    public bool ShouldFakeAttributes { get; private set; }

    public bool ShouldFakeContent { get; private set; }

    public bool ShouldFakeRelations { get; private set; }

    public string Title { get; private set; }

    /// <summary>
    /// The new item and its shape are stored together through StoreWithDependencies as one set.
    /// </summary>
    private static IShape CreateShape(IDiagram diagram, string shapeType, IItem item)
    {
      IShape shape = diagram.Storage.CreateTransientShape();
      shape.Item = item;
      shape.Diagram = diagram;
      shape.Type = shapeType;
      StorageUtility.StoreWithDependencies(diagram.Storage, new IStorable[] { item, shape });
      return shape;
    }

    public IReadOnlyCollection<ProxyBase> Fake(ContextToken token, ProxyBase parent, string type)
    {
      var faked = new List<ProxyBase>();
      if (!IsFakable)
      {
        return faked;
      }

      // For example, title "Demo" with Count 3 gives "Demo - 0", "Demo - 1" and "Demo - 2". An
      // empty title, as left by ReadFakeConfig, gives random sentences instead.
      for (int i = 0; i < Count; i++)
      {
        string name = Title;
        if (string.IsNullOrWhiteSpace(name))
        {
          name = Lorem.Sentence(5);
        }
        else
        {
          name = name + $" - {i}";
        }

        // Each element is committed in its own transaction together with everything faked under
        // it. An exception on a later element therefore leaves the earlier elements committed.
        using (TransactionScope scope = new TransactionScope(token.Context.Storage))
        {
          // Permission recalculation is deferred while the element and its children are created,
          // and the deferral scope ends before Commit.
          using (new PermissionRecalculationDeferringScope(token.Context, false))
          {
            ProxyBase newProxy = token.FacetView.DataSource.Insert(token, parent, type, name);
            FakeProxy(token, newProxy, ShouldFakeAttributes, ShouldFakeRelations, ShouldFakeContent);
            faked.Add(newProxy);
          }

          scope.Commit();
          LoggingUtility.LogInformation(EventLog, 0, "Committed the {n}. faked element.", i + 1);
        }
      }

      return faked;
    }

    /// <summary>
    /// The start shape gets a Z index one above the highest on the diagram, and each appended shape
    /// goes one above that again.
    /// </summary>
    private IShape AddStartShape(ProxyBase subProcess, string name = null)
    {
      IShape startShape = CreateShape(subProcess.GetMappedDiagram(), "OTX_EV_START", "STX_EV_START", name);
      startShape.ZIndex = GetMaxZIndex(startShape.Diagram) + 1;
      return startShape;
    }

    /// <summary>
    /// Connects the predecessor to the new shape. Chaining these calls from the start shape builds
    /// a linear flow.
    /// </summary>
    private IShape Append(IShape predecessor, string itemType, string shapeType, string name = null)
    {
      IShape shape = CreateShape(predecessor.Diagram, itemType, shapeType, name);
      ShapeUtility.Connect(predecessor, shape, out _);
      shape.ZIndex = GetMaxZIndex(shape.Diagram) + 1;
      return shape;
    }

    private void AppendEnd(IShape predecessor, string name = null) =>
      Append(predecessor, "OTX_EV_END", "STX_EV_END", name);

    private IShape AppendTask(IShape predecessor, string name = null) => Append(predecessor, "OT_FUNC", "ST_FUNC", name);

    private IShape CreateShape(IDiagram diagram, string itemType, string shapeType, string name = null)
    {
      IItem item = diagram.Storage.CreateTransientItem(ItemKind.OBJ).EnsureOriginKey();
      item.Type = itemType;
      if (name != null)
      {
        item.SetAttributeValue("AT_NAME", name);
      }

      return CreateShape(diagram, shapeType, item);
    }

    private void FakeAttribute(ProxyBase newProxy, IAttributeType attributeType)
    {
      // Data types not listed here are left unset but are still counted as faked by the Increment
      // call at the end.
      switch (attributeType.DataType)
      {
        case AttributeDataType.Boolean:
          newProxy.SetAttributeValue(attributeType, Faker.Boolean.Random());
          break;
        case AttributeDataType.Integer:
          // Integer values are drawn from RandomNumber between the type's lower and upper limits,
          // cast to int.
          newProxy.SetAttributeValue(attributeType,
            RandomNumber.Next((int)attributeType.LowerLimit, (int)attributeType.UpperLimit));
          break;
        case AttributeDataType.Date:
          newProxy.SetAttributeValue(attributeType, Identification.DateOfBirth());
          break;
        case AttributeDataType.MultiLineText:
          newProxy.SetAttributeValue(attributeType,
            string.Join(Environment.NewLine, Lorem.Paragraphs(3)));
          break;
        case AttributeDataType.SingleLineText:
          newProxy.SetAttributeValue(attributeType, Lorem.Sentence(5));
          break;
        case AttributeDataType.SelectionValue:
          // Selection types with no selectable values for the entity are skipped.
          var selectionValues = attributeType.SelectableValues(newProxy.PrimaryEntity).ToArray();

          if (selectionValues.Length > 0)
          {
            newProxy.SetAttributeValue(attributeType, selectionValues[_random.Next(0, selectionValues.Length)].Name);
          }

          break;
        case AttributeDataType.CombinedValue:
          var combinedValues = attributeType.SelectableValues(newProxy.PrimaryEntity).ToArray();

          if (combinedValues.Length > 0)
          {
            newProxy.SetAttributeValue(attributeType,
              new CombinedValue
              {
                FloatPart = RandomNumber.Next((int)attributeType.LowerLimit, (int)attributeType.UpperLimit),
                SelectionValuePart = combinedValues[_random.Next(0, combinedValues.Length)].Name
              });
          }

          break;
        case AttributeDataType.Html:
          newProxy.SetAttributeValue(attributeType,
            "<div>" + string.Join(string.Empty, Lorem.Paragraphs(3).Select(x => $"<p>{x}</p>")) + "</div>");
          break;
        case AttributeDataType.LinksValue:
          LinksValue linksValue = new LinksValue();
          foreach (int _ in Enumerable.Range(0, RandomNumber.Next(5)))
          {
            linksValue.AddLink(Lorem.Sentence(), Internet.Url());
          }

          newProxy.SetAttributeValue(attributeType, linksValue);
          break;

        case AttributeDataType.Email:
        case AttributeDataType.SipAddress:
          newProxy.SetAttributeValue(attributeType, Internet.Email());
          break;
        case AttributeDataType.PhoneNumber:
        case AttributeDataType.FaxNumber:
          newProxy.SetAttributeValue(attributeType, Phone.Number());
          break;
        case AttributeDataType.MultiSelectionValue:
          var prerequisiteProperties = attributeType.SelectableValues(newProxy.PrimaryEntity).ToArray();

          // Only the upper half of the selectable values is used. For example, with 7 values, 3
          // are skipped, and a random number of the remaining 4 are taken in order.
          int availableProperties1 = prerequisiteProperties.Length / 2;
          int availableProperties2 = prerequisiteProperties.Length - availableProperties1;
          string[] array = prerequisiteProperties
            .Skip(availableProperties1)
            .Take(RandomNumber.Next(availableProperties2))
            .Select(x => x.Name)
            .ToArray();

          newProxy.SetAttributeValue(attributeType, array);
          break;
      }

      Increment(incrementAttributes: true);
    }

    private void FakeAttributes(ProxyBase newProxy, ContextToken detailToken,
      IEnumerable<FacetViewProperty> detailProperties)
    {
      // Read-only properties, and properties that do not resolve to an attribute type, are dropped
      // before faking.
      foreach (IAttributeType attributeType in detailProperties
        .Where(x => !x.IsReadOnly)
        .Select(x =>
        {
          if (!x.IsAttribute(detailToken.Context, out IAttributeType attributeType))
          {
            return null;
          }

          return attributeType;
        })
        .ExcludeNullValues())
      {
        FakeAttribute(newProxy, attributeType);
      }
    }

    private void FakeContent(ContextToken token, ProxyBase newProxy)
    {
      // Only elements whose type is named SubProcessDiagram, compared ignoring case, get diagram
      // content.
      if (!StringComparer.OrdinalIgnoreCase.Equals(newProxy.ElementType.Name, "SubProcessDiagram"))
      {
        return;
      }

      IShape shape = AddStartShape(newProxy, Lorem.Sentence(5));

      // Builds a start shape, a chain of a random 5 to 50 tasks, and an end shape. Each task gets
      // attributes and relations but no content of its own, which keeps content from nesting
      // further.
      int subproccessElementCount = RandomNumber.Next(5, 50);
      for (int e = 0; e < subproccessElementCount; e++)
      {
        shape = AppendTask(shape, Lorem.Sentence(5));
        // The proxy is looked up for the new shape's item, so each task can be faked like any
        // other element.
        ProxyBase task = ProxyBase.Get(token.Context, shape.Item, shape);
        FakeProxy(token, task, ShouldFakeAttributes, ShouldFakeRelations, false);
        Increment(incrementTasks: true);
      }

      AppendEnd(shape, Lorem.Sentence(5));
    }

    private void FakeProxy(ContextToken token, ProxyBase newProxy, bool fakeAttributes, bool fakeRelations,
        bool fakeContent)
    {
      // Properties come from the detail view of the element's type hierarchy. The same list is
      // used for both attributes and relations.
      var detailToken = ContextToken.CreateDetailViewContextToken(token, newProxy.PrimaryEntityType.InheritanceHierarchy);
      IEnumerable<FacetViewProperty> facetViewProperties = detailToken.FacetView.DataSource.GetProperties(detailToken);

      if (fakeAttributes)
      {
        FakeAttributes(newProxy, detailToken, facetViewProperties);
      }

      if (fakeRelations)
      {
        FakeRelations(token, newProxy, detailToken, facetViewProperties);
      }

      if (fakeContent)
      {
        FakeContent(token, newProxy);
      }

      // The proxy is counted only after all nested faking, so nested proxies are counted before
      // their parent.
      Increment(incrementProxies: true);
    }

    private void FakeRelations(ContextToken token, ProxyBase newProxy, ContextToken detailToken,
      IEnumerable<FacetViewProperty> detailProperties)
    {
      foreach (FacetViewProperty property in detailProperties)
      {
        if (property.IsRelatedContext(token.Context, out RelatedContextBase relatedContext) &&
            !relatedContext.IsReadOnly(detailToken, newProxy) && relatedContext.CanAddNew)
        {
          // For example, a MaxOccurrence of 0 counts as unbounded and is capped at 5, while a
          // MaxOccurrence of 2 gives a cap of 2.
          var maxToSpawn = relatedContext.MaxOccurrence == 0 ? 5 : Math.Min(5, relatedContext.MaxOccurrence);

          foreach (int _ in Enumerable.Range(0, RandomNumber.Next(maxToSpawn)))
          {
            try
            {
              // A failing AddNew is logged, and the loop goes on to the next one.
              relatedContext.AddNew(detailToken, newProxy, Lorem.Sentence(5), property.GroupItem.Key);
            }
            catch (Exception ex)
            {
              LoggingUtility.LogException(EventLog, ex, -1);
            }
          }

          // Every related proxy is faked, including ones that existed before this call. They get
          // attributes only, never relations or content, so this recursion stops one level down.
          foreach (ProxyBase proxy in relatedContext.Get(detailToken, newProxy))
          {
            FakeProxy(token, proxy, ShouldFakeAttributes, false, false);
            Increment(incrementRelations: true);
          }
        }
      }
    }

    /// <summary>
    /// Returns 0 for a diagram without shapes, and never a value below 0.
    /// </summary>
    private int GetMaxZIndex(IDiagram diagram)
    {
      int maxZIndex = 0;
      foreach (IShape shape in diagram.GetShapes())
      {
        maxZIndex = Math.Max(maxZIndex, shape.ZIndex);
      }

      return maxZIndex;
    }

    private void Increment(bool incrementProxies = false, bool incrementAttributes = false,
      bool incrementRelations = false, bool incrementTasks = false)
    {
      if (incrementProxies)
      {
        _fakedProxies += 1;
      }

      if (incrementAttributes)
      {
        _fakedAttributes += 1;
      }

      if (incrementRelations)
      {
        _fakedRelations += 1;
      }

      if (incrementTasks)
      {
        _fakedTasks += 1;
      }

      // Progress is logged only on proxy increments, once per twenty proxies.
      if (incrementProxies && _fakedProxies % 20 == 0)
      {
        LoggingUtility.LogInformation(EventLog, 0, "{Proxies} was faked ({Attributes}, {Relations}, {Tasks})",
          _fakedProxies, _fakedAttributes, _fakedRelations, _fakedTasks);
      }
    }

    private void ReadFakeConfig()
    {
      // For example, title 101 turns attributes and content on and relations off. Clearing the
      // title afterwards makes names fall back to random sentences.
      Match fakeConfigMatch =
        Regex.Match(Title, "^(?<FakeAttributes>0|1)(?<FakeRelations>0|1)(?<FakeContent>0|1)$");
      if (!fakeConfigMatch.Success)
      {
        return;
      }

      ShouldFakeAttributes = fakeConfigMatch.Groups["FakeAttributes"].Value == "1";
      ShouldFakeRelations = fakeConfigMatch.Groups["FakeRelations"].Value == "1";
      ShouldFakeContent = fakeConfigMatch.Groups["FakeContent"].Value == "1";
      Title = string.Empty;
    }
  }
}
