/*
 * Works out, for one element, the user responsible for it and the users who take part in it,
 * choosing the route by the element's primary entity type key. For a task, roles come from six
 * related-element properties of the "Processes" facet, each role's positions come from the items
 * connected to its container, and each position's users come from the "Organization" facet's
 * "Empl" property. A process repeats this for every "OT_FUNC" shape on its diagram, and a document
 * does it for each related process and task. GetRelatedElements is the lookup all of these share.
 * The responsible user is read from an origin key attribute and loaded from storage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.CommonUtility;
using static Evvitor.Base.Framework.FrameworkServices.Utilities.StorageUtility;

namespace Evvitor
{
  public static class ElementParticipantsExtensions
  {
    /// <summary>
    /// A null proxy, or any type key other than the three handled below, yields empty information:
    /// Responsible is null and Users is empty.
    /// </summary>
    public static ElementParticipantsInformation GetElementParticipantsInformation(ProxyBase proxy)
    {
      if (proxy == null)
      {
        return new ElementParticipantsInformation();
      }

      IEnumerable<ProxyBase> users;

      switch (proxy.PrimaryEntity.Type)
      {
        case "OT_DOC_KNWLDG":
          users = GetParticipantsForDocument(proxy);
          break;
        case "MTX_SUB_PROCESS":
          users = GetParticipantsForProcess(proxy);
          break;
        case "OT_FUNC":
          users = GetParticipantsForTask(proxy);
          break;
        default:
          return new ElementParticipantsInformation();
      }

      // The responsible user is resolved independently of the participant list and may be null
      // even when users were found.
      return new ElementParticipantsInformation(GetResponsibleUser(proxy), users);
    }

    /// <summary>
    /// Walks facet, then facet view, then context token, then property getter, then related
    /// context. A miss at any step returns an empty sequence and leaves shortKey null.
    /// </summary>
    public static IEnumerable<ProxyBase> GetRelatedElements(ProxyBase contextProxy, string facetName, string facetViewName, string propertyName, out string shortKey)
    {
      shortKey = null;

      if (contextProxy == null)
      {
        return Enumerable.Empty<ProxyBase>();
      }

      if (!contextProxy.Context.Facets.TryGetValue(facetName, out Facet facet))
      {
        return Enumerable.Empty<ProxyBase>();
      }

      if (!facet.Type.FacetViews.TryGetValue(facetViewName, out FacetView facetView))
      {
        return Enumerable.Empty<ProxyBase>();
      }

      // The token carries the viewer role and the storage's system user, not a user supplied by
      // the caller.
      var contextToken = ContextToken.CreateContextToken(facet, contextProxy.Context, Role.Viewer, contextProxy.Context.Storage.GetSystemUser(), facetView);

      var relatedContext = GetRelatedContext(contextToken, contextProxy, propertyName);

      if (relatedContext == null)
      {
        return Enumerable.Empty<ProxyBase>();
      }

      // shortKey is only assigned once a related context exists, so callers can tell a failed
      // lookup by a null key.
      shortKey = relatedContext.Configuration?.ShortKey;

      return relatedContext.Configuration.Get(contextToken, contextProxy);
    }

    private static IEnumerable<ProxyBase> GetParticipantsForDocument(ProxyBase document)
    {
      var relatedElements = GetRelatedElements(document,
        "KnowledgeStructure", "Detail", "NeededGuideline", out _);

      // Only processes and tasks among the document's related elements contribute users; other
      // related types are ignored.
      var relatedProcesses = relatedElements.Where(re => re.PrimaryEntity.Type.In("MTX_SUB_PROCESS"));
      var relatedTasks = relatedElements.Where(re => re.PrimaryEntity.Type == "OT_FUNC");

      var users = new List<ProxyBase>();

      foreach (var relatedProcess in relatedProcesses)
      {
        users.AddRange(GetUsersFromProcess(relatedProcess));
      }

      foreach (var relatedTask in relatedTasks)
      {
        users.AddRange(GetUsersFromTask(relatedTask));
      }

      // A user reached through several processes or tasks is collected once per path, so Distinct
      // collapses the repeats.
      return users.Distinct();
    }

    private static IEnumerable<ProxyBase> GetParticipantsForProcess(ProxyBase process)
    {
      // No extra Distinct here, because GetUsersFromProcess already returns a distinct sequence.
      return GetUsersFromProcess(process);
    }

    private static IEnumerable<ProxyBase> GetParticipantsForTask(ProxyBase task)
    {
      var users = GetUsersFromTask(task);

      return users.Distinct();
    }

    /// <summary>
    /// Finds the role's container through the release behaviour and wraps each item connected with
    /// "OT_POS" and "CT_EXEC_5" as a proxy in the role's context.
    /// </summary>
    private static IEnumerable<ProxyBase> GetPositions(ProxyBase role)
    {
      return role.Context
        .Behaviours
        .ReleaseBehaviour
        .GetElementContainer(role.PrimaryEntity)
        .GetConnectedItems("OT_POS", "CT_EXEC_5")
        .Select(p => ProxyBase.Get(role.Context, p));
    }

    /// <summary>
    /// Returns null when the data source has no such property, when the property has no getter, or
    /// when the getter's result is not a RelatedContext.
    /// </summary>
    private static RelatedContext GetRelatedContext(ContextToken token, ProxyBase proxy, string propertyName)
    {
      var property = token.FacetView.DataSource.GetProperty(ContextToken.CreateContextTokenWithExtendedFilters(token, proxy), propertyName);

      if (property == null)
      {
        return null;
      }

      var relatedContext = property.Getter?.Invoke(proxy, token) as RelatedContext;

      return relatedContext;
    }

    /// <summary>
    /// For a task, the origin key is read from the diagram of the task item's first shape instead
    /// of from the item itself. A task item therefore needs at least one shape, since First()
    /// throws on an empty sequence.
    /// </summary>
    private static ProxyBase GetResponsibleUser(ProxyBase element)
    {
      if (element == null)
      {
        return null;
      }

      IEntity entity = !IsTask(element)
        ? element.PrimaryEntity
        : (element.PrimaryEntity as IItem).GetShapes().First().Diagram;

      // The key comes from the process-owner attribute and is read with the invariant culture. An
      // empty or missing value means there is no responsible user.
      var originKey = RelatedEntitiesContext.GetOriginKey(entity, element.Context.Behaviours.ReleaseBehaviour.AttributeProcessOwner, CultureInfo.InvariantCulture);

      if (string.IsNullOrEmpty(originKey))
      {
        return null;
      }

      var user = element.Storage.LoadByOriginKey<IUser>(originKey);

      if (user == null)
      {
        return null;
      }

      return ProxyBase.Get(element.Context, user);
    }

    /// <summary>
    /// Each lookup may return an empty sequence on its own. Union merges them and drops duplicates,
    /// so a role linked to the task in several ways appears once.
    /// </summary>
    private static IEnumerable<ProxyBase> GetRoles(ProxyBase task)
    {
      var executes = GetRelatedElements(task,
        "Processes", "Detail", "Executes_ProcessStepToRole", out _);

      var executesAlternative = GetRelatedElements(task,
        "Processes", "Detail", "ExecutesAlternative_ProcessStepToRole", out _);

      var responsible = GetRelatedElements(task,
        "Processes", "Detail", "Responsible_ProcessStepToRole", out _);

      var supported = GetRelatedElements(task,
        "Processes", "Detail", "Supported_ProcessStepToRole", out _);

      var contributes = GetRelatedElements(task,
        "Processes", "Detail", "Contributes_ProcessStepToRole", out _);

      var mustBeInformed = GetRelatedElements(task,
        "Processes", "Detail", "MustBeInformed_ProcessStepToRole", out _);

      return executes.Union(executesAlternative).Union(responsible).Union(responsible)
        .Union(supported).Union(contributes).Union(mustBeInformed);
    }

    /// <summary>
    /// Flattens the "Empl" users of all positions into one sequence; positions without users add
    /// nothing.
    /// </summary>
    private static IEnumerable<ProxyBase> GetUsersFromPositions(IEnumerable<ProxyBase> positions)
    {
      return positions.SelectMany(p =>
      {
        var users = GetRelatedElements(p,
          "Organization", "Detail", "Empl", out _);

        return users;
      });
    }

    private static IEnumerable<ProxyBase> GetUsersFromProcess(ProxyBase process)
    {
      var users = new List<ProxyBase>();

      // Treats the process's primary entity as a diagram and turns each shape whose item type is
      // "OT_FUNC" into a proxy. That proxy is then handled exactly like a single task.
      foreach (var linkableFunc in (process.PrimaryEntity as IDiagram).GetShapes().Where(s => s.Item.Type == "OT_FUNC").Select(t => ProxyBase.Get(process.Context, t)))
      {
        foreach (var role in GetRoles(linkableFunc))
        {
          users.AddRange(GetUsersFromPositions(GetPositions(role)));
        }
      }

      return users.Distinct();
    }

    private static IEnumerable<ProxyBase> GetUsersFromTask(ProxyBase task)
    {
      var users = new List<ProxyBase>();

      foreach (var role in GetRoles(task))
      {
        users.AddRange(GetUsersFromPositions(GetPositions(role)));
      }

      return users.Distinct();
    }

    /// <summary>
    /// Null-safe: a null proxy or a missing entity type counts as not a task.
    /// </summary>
    private static bool IsTask(ProxyBase proxy)
    {
      return proxy?.PrimaryEntityType?.Key == "OT_FUNC";
    }

    /// <summary>
    /// The parameterless constructor leaves Responsible null and Users empty. The other constructor
    /// stores both arguments as given.
    /// </summary>
    public class ElementParticipantsInformation
    {
      public ElementParticipantsInformation()
      {
      }

      public ElementParticipantsInformation(ProxyBase responsible, IEnumerable<ProxyBase> users)
      {
        this.Responsible = responsible;
        this.Users = users;
      }

      public ProxyBase Responsible { get; }
      /// <summary>
      /// The initializer supplies the empty default that the parameterless constructor relies on.
      /// </summary>
      public IEnumerable<ProxyBase> Users { get; } = Enumerable.Empty<ProxyBase>();
    }
  }
}
