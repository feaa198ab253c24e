using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Storage;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using System.Collections.Generic;

namespace Evvitor.Base.Framework.FrameworkServices.Permissions
{
  /// <summary>
  /// a base class for calculating permissions
  /// </summary>
  internal abstract class TaskBasePermissionRecalculation
  {
    /// <summary>
    /// the proxies to recalculate
    /// </summary>
    protected readonly ThreadsafeDictionary<IPrimaryKey, ProxyBase> _proxies = new ThreadsafeDictionary<IPrimaryKey, ProxyBase>();
    /// <summary>
    /// the proxies to perform the task on
    /// </summary>
    protected readonly ThreadsafeDictionary<IPrimaryKey, ProxyBase> _taskProxies = new ThreadsafeDictionary<IPrimaryKey, ProxyBase>();

    /// <summary>
    /// initializes a new instance of the the <see cref="TaskBasePermissionRecalculation"/> per default
    /// </summary>
    /// <param name="proxies">the proxies to recalculate</param>
    /// <param name="context">the context being run in</param>
    /// <param name="facet">the facet to recalculate</param>
    /// <param name="mode">the calculation mode</param>
    /// <param name="taskProxies">the proxies to perform the task on</param>
    protected TaskBasePermissionRecalculation(IEnumerable<ProxyBase> proxies, IContext context, Facet facet, PermissionHelper.PermissionCalculationMode mode, IEnumerable<ProxyBase> taskProxies = null)
    {
      // Proxies are keyed by primary key, so a duplicate keeps the first proxy; a null sequence
      // throws here, unlike taskProxies.
      AddProxies(proxies);
      Context = context;
      Facet = facet;
      Mode = mode;
      // Task proxies are optional; null adds nothing.
      AddTaskProxies(taskProxies);
    }

    /// <summary>
    /// the order of the task
    /// </summary>
    internal abstract int Order { get; }
    /// <summary>
    /// the calculation mode
    /// </summary>
    public PermissionHelper.PermissionCalculationMode Mode { get; internal set; }
    /// <summary>
    /// the priority
    /// </summary>
    internal abstract PermissionCalculationQueue.PriorityCategory TaskPriority { get; }
    /// <summary>
    /// the context
    /// </summary>
    internal IContext Context { get; }
    /// <summary>
    /// the facet to recalculate
    /// </summary>
    internal Facet Facet { get; }
    /// <summary>
    /// gets the key for this recalculation
    /// </summary>
    internal string Key => TaskKey + "_" + (Facet?.Type.Name ?? "#NULL#");
    /// <summary>
    /// the key of the task
    /// </summary>
    protected abstract string TaskKey { get; }
    /// <summary>
    /// the proxies
    /// </summary>
    internal IEnumerable<ProxyBase> Proxies => _proxies.Values;
    /// <summary>
    /// the proxies to perform the action on
    /// </summary>
    internal IEnumerable<ProxyBase> TaskProxies => _taskProxies.Values;

    /// <summary>
    /// adds additional proxies to be calculated
    /// </summary>
    /// <param name="additionalProxies">some more proxies to recalculate</param>
    /// <returns>itself to allow for fluent interface</returns>
    internal TaskBasePermissionRecalculation AddProxies(IEnumerable<ProxyBase> additionalProxies)
    {
      // The sequence must not be null, as no null check is made here.
      foreach (var additionalProxy in additionalProxies)
      {
        // TryAdd leaves an existing entry in place, so the first proxy added for a key wins.
        _proxies.TryAdd(additionalProxy.PrimaryEntity.PrimaryKey, additionalProxy);
      }

      return this;
    }

    /// <summary>
    /// adds additional proxies to be calculated
    /// </summary>
    /// <param name="additionalTaskProxies">some more proxies to recalculate</param>
    /// <returns>itself to allow for fluent interface</returns>
    internal TaskBasePermissionRecalculation AddTaskProxies(IEnumerable<ProxyBase> additionalTaskProxies)
    {
      // A null sequence is accepted and treated as nothing to add.
      foreach (var additionalProxy in additionalTaskProxies.CheckNull())
      {
        _taskProxies.TryAdd(additionalProxy.PrimaryEntity.PrimaryKey, additionalProxy);
      }

      return this;
    }

    /// <summary>
    /// runs the recalculation
    /// </summary>
    /// <param name="queuedItems">any new items that should be calculated</param>
    internal abstract void Run(out IEnumerable<PermissionCalculationQueueItemBase> queuedItems);

    /// <summary>
    /// combines this operation with the other recalc to one
    /// </summary>
    /// <param name="otherTask">the task to combine this with</param>
    /// <returns>the combined result or null if not combineable</returns>
    internal virtual TaskBasePermissionRecalculation CombineTask(TaskBasePermissionRecalculation otherTask)
    {
      // Only tasks with the same key and the same mode merge; anything else returns null so the
      // caller keeps both tasks.
      if (Key != otherTask.Key)
      {
        return null;
      }

      if (Mode != otherTask.Mode)
      {
        return null;
      }

      // The merge changes this task in place and leaves otherTask untouched; the caller is
      // expected to use the returned instance in place of both.
      AddProxies(otherTask.Proxies);
      AddTaskProxies(otherTask.TaskProxies);
      return this;
    }
  }
}
