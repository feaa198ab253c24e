/*
 * Caches rendered diagram output in memory and drops each entry after a fixed interval. Entries
 * are nested by the diagram's storage connection string, its primary key and whether it is in
 * editing mode, and at the bottom are keyed by a string/int tuple. GetOrRenderDiagram calls the
 * caller's render delegate when an entry is missing and may run a graphic-attribute update on a
 * separate thread under the calling user. Each render also starts a background task that removes
 * the entry later. Dispose cancels those tasks, clears every level and drops the shared instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;

namespace Evvitor.Base.Rendering
{
    /// <summary>
    /// Each innermost tuple pairs the cache of rendered strings with the set of render keys that a
    /// forced rerender has currently claimed.
    /// </summary>
    public sealed class BackgroundRenderingManager : ThreadsafeDictionary<string, ThreadsafeDictionary<IPrimaryKey,
            ThreadsafeDictionary<bool, Tuple<ThreadsafeDictionary<Tuple<string, int>, string>,
                ConcurrentHashSet<Tuple<string, int>>>>>>, IDisposable
    {
        /// <summary>
        /// Lifetime of a cached render in milliseconds, counted down in 100 ms sleeps.
        /// </summary>
        private readonly int _interval;
        /// <summary>
        /// One token is shared by every eviction task, so a single Cancel stops all of their waits.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private static BackgroundRenderingManager _instance;

        private BackgroundRenderingManager(int interval)
        {
            _interval = interval;
        }

        ~BackgroundRenderingManager()
        {
            Dispose(false);
        }

        public static BackgroundRenderingManager GetInstance(Func<int> intervalGetter)
        {
            // The getter is invoked only when no instance exists yet, so later calls cannot change
            // the interval; a null getter gives 60000 ms.
            return _instance ?? (_instance = new BackgroundRenderingManager(intervalGetter?.Invoke() ?? 60000));
        }

        private static void UnsetInstance()
        {
            _instance = null;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public string GetOrRenderDiagram(IDiagram diagram, Tuple<string, int> renderTuple, bool isInEditingMode, bool forceRerendering,
            Func<string> render, Action updateGraphicAttributes = null)
        {
            if (render == null)
            {
                throw new ArgumentNullException(nameof(render));
            }

            // The diagram must also be an IStorable, because its storage connection string is the
            // outermost key.
            var connectionDict = GetOrAdd((diagram as IStorable).Storage.ConnectionString,
                _ => new ThreadsafeDictionary<IPrimaryKey, ThreadsafeDictionary<bool, Tuple<
                    ThreadsafeDictionary<Tuple<string, int>, string>, ConcurrentHashSet<Tuple<string, int>>>>>());

            var renderDict = connectionDict.GetOrAdd(diagram.PrimaryKey,
                _ => new ThreadsafeDictionary<bool, Tuple<ThreadsafeDictionary<Tuple<string, int>, string>,
                    ConcurrentHashSet<Tuple<string, int>>>>());

            var diagramModeDict = renderDict.GetOrAdd(isInEditingMode,
                _ => Tuple.Create(new ThreadsafeDictionary<Tuple<string, int>, string>(),
                    new ConcurrentHashSet<Tuple<string, int>>()));

            if (forceRerendering)
            {
                if (!diagramModeDict.Item2.Contains(renderTuple))
                {
                    // Locking the per-diagram dictionary serializes forced rerenders of one
                    // diagram in both modes. The set is checked both before and after taking the
                    // lock so that two callers cannot claim the same key.
                    lock (renderDict)
                    {
                        if (!diagramModeDict.Item2.Contains(renderTuple))
                        {
                            diagramModeDict.Item2.Add(renderTuple);
                            try
                            {
                                diagramModeDict.Item1.TryGetValue(renderTuple, out string renderAttempt);

                                // The recursive call finds the key already claimed, so it skips
                                // this block, drops the cached entry and renders afresh. The
                                // finally block releases the claim even if rendering throws.
                                return GetOrRenderDiagram(diagram, renderTuple, isInEditingMode, true, render, updateGraphicAttributes);
                            }
                            finally
                            {
                                diagramModeDict.Item2.Remove(renderTuple);
                            }
                        }
                    }
                }

                diagramModeDict.Item1.TryGetValue(renderTuple, out string _);
                // This is reached directly when another caller holds the claim; the entry is
                // removed here so that the non-forced call renders again.
                diagramModeDict.Item1.TryRemove(renderTuple, out string _);
                return GetOrRenderDiagram(diagram, renderTuple, isInEditingMode, false, render, updateGraphicAttributes);
            }

            // On a miss the factory renders the diagram; if rendering throws, the exception is
            // logged and the factory returns null.
            return diagramModeDict.Item1.GetOrAdd(renderTuple, rk =>
            {
                try
                {
                    // Attempt to render.
                    string retval = render.Invoke();

                    if (updateGraphicAttributes != null)
                    {
                        PerformGraphicOperation(updateGraphicAttributes);
                    }

                    return retval;
                }
                catch (Exception exception)
                {
                    LoggingUtility.LogException(diagram.GetEventLog(null), exception, 0, "Exception while rendering diagram.", TraceEventType.Error, false);
                }
                finally
                {
                    // Set up timer.
                    Task.Factory.StartNew(ct =>
                    {
                        var cancellationToken = (CancellationToken)ct;

                        try
                        {
                            // Sleeping in 100 ms steps lets cancellation be noticed quickly. With
                            // an interval of 250 the loop sleeps at i = 0, 100 and 200, about 300
                            // ms, and an interval of zero or less evicts at once.
                            for (int i = 0; i < _interval; i += 100)
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                Thread.Sleep(100);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Do nothing.
                        }

                        // Eviction runs after both normal expiry and cancellation, so disposing
                        // removes entries early. If the token is already cancelled before the task
                        // starts, the task does not run at all.
                        diagramModeDict.Item1.TryRemove(rk, out string retval);
                    },
                    _cancellationTokenSource.Token);
                }

                return null;
            });
        }

        /// <summary>
        /// Only the disposing path does any work; the finalizer passes false, so nothing is touched
        /// there.
        /// </summary>
        private void Dispose(bool disposeManaged)
        {
            if (disposeManaged)
            {
                try
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource.Dispose();

                    // All levels are collected into lists first, then cleared from the innermost
                    // outward, and this dictionary is cleared last.
                    var diagramsDict = this;
                    var connectionsDicts = diagramsDict.Select(a => a.Value).ToList();
                    var diagramDicts = connectionsDicts.SelectMany(a => a.Values).ToList();
                    var returnTupleDicts = diagramDicts.SelectMany(a => a.Values).ToList();
                    var renderDicts = returnTupleDicts.Select(a => a.Item1).ToList();
                    var renderQueueSets = returnTupleDicts.Select(a => a.Item2).ToList();

                    renderQueueSets.ForEach(a => a.Clear());
                    renderDicts.ForEach(a => a.Clear());
                    diagramDicts.ForEach(a => a.Clear());
                    connectionsDicts.ForEach(a => a.Clear());

                    Clear();

                    // Only the current shared instance resets the static field, so the next
                    // GetInstance call builds a fresh instance.
                    if (ReferenceEquals(_instance, this))
                    {
                        UnsetInstance();
                    }
                }
                catch
                {
                }
            }
        }

        private void PerformGraphicOperation(Action updateGraphicAttributes)
        {
            if (updateGraphicAttributes == null)
            {
                return;
            }

            // For async rendering.
            var userService = ServiceLocator.Current.GetService<IUserService>();
            // The user name and entity are read on the calling thread, before the new thread
            // starts.
            string userName = userService.CurrentUserName;
            var userEntity = userService.CurrentUserEntity;

            ThreadManager.RunInNewThread(() =>
            {
                // The new thread registers a fixed user service built from the captured values, so
                // the update sees the caller's user.
                ServiceLocator.Current.RegisterInstance<IUserService>(new FixedUserService(userName, userEntity));

                updateGraphicAttributes();
            }, false, false, false, null,
            "PerformGraphicOperation");
        }
    }
}
