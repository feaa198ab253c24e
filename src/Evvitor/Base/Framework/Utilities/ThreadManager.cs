using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.FrameworkServices.Storage.ApplicationLayer;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services.ContextService;

namespace Evvitor.Base.Framework.Utilities
{
    /// <summary>
    /// Creates the threads of the framework and keeps track of them. Every thread it runs gets a
    /// service locator of its own (a child of the root locator), so the services a thread
    /// registers (user, context service ...) stay in that thread; only the workers of
    /// <see cref="RunParallel{T}"/> resolve those of the thread that waits for them. Every thread
    /// also remembers the thread that started it, so a child finds the transaction and the
    /// thread-bound settings of its parent.
    /// </summary>
    public static class ThreadManager
    {
        [Flags]
        public enum RelationFlags
        {
            None = 0,

            /// <summary>
            /// The child thread does not take part in the transaction of the thread that started it.
            /// </summary>
            ChildUsesOwnTransaction = 1
        }

        /// <summary>
        /// Known threads by managed thread id, each with the thread that started it.
        /// </summary>
        private static readonly ConcurrentDictionary<int, ThreadRelation> _relations = new ConcurrentDictionary<int, ThreadRelation>();

        /// <summary>
        /// The service locator of the current thread; null while the thread uses the root locator.
        /// </summary>
        [ThreadStatic]
        private static ServiceLocator _locator;

        /// <summary>
        /// Returns true if the predicate holds for the current thread's id or for the id of a thread
        /// that started it (walking up the parents). With <paramref name="sameTransaction"/> the walk
        /// stops at a child that uses a transaction of its own.
        /// </summary>
        public static bool Contains(bool sameTransaction, Func<int, bool> predicate)
        {
            var thread = Thread.CurrentThread;
            while (thread != null)
            {
                if (predicate(thread.ManagedThreadId))
                {
                    return true;
                }

                if (!_relations.TryGetValue(thread.ManagedThreadId, out var relation)
                    || relation.Thread != thread
                    || (sameTransaction && relation.Flags.HasFlag(RelationFlags.ChildUsesOwnTransaction)))
                {
                    return false;
                }

                // A parent that has ended may have passed its id on to another thread.
                thread = relation.Parent.IsAlive ? relation.Parent : null;
            }

            return false;
        }

        /// <summary>
        /// Gives the current thread a service locator of its own until the returned scope is
        /// disposed; then the thread's former locator is in force again.
        /// </summary>
        public static IDisposable CreateCurrentThreadContext()
        {
            var oldLocator = _locator;
            // With no locator bound, ServiceLocator.Current is the root locator.
            _locator = null;
            try
            {
                _locator = new ServiceLocator(ServiceLocator.Current, oldLocator);
            }
            catch
            {
                _locator = oldLocator;
                throw;
            }

            var locator = _locator;
            return new ResetScope(() =>
            {
                _locator = oldLocator;
                locator.Cleanup();
            });
        }

        /// <summary>
        /// Creates a thread (not yet started) that runs the action with a service locator of its own.
        /// </summary>
        public static Thread CreateThread(RelationFlags flags, Action action, string name = null, int maxStackSize = 0)
        {
            var thread = new Thread(() => RunWithOwnLocator(action), maxStackSize)
            {
                IsBackground = true
            };
            if (name != null)
            {
                thread.Name = name;
            }

            _relations[thread.ManagedThreadId] = new ThreadRelation(thread, Thread.CurrentThread, flags);
            return thread;
        }

        /// <summary>
        /// Writes the known threads and who started them to the log.
        /// </summary>
        public static void DebugDumpToLog(IEventLog log)
        {
            foreach (var relation in _relations.Values)
            {
                log.LogWarning(0, "Thread {ThreadId} ({ThreadName}, {ThreadState}) started by thread {ParentId} ({ParentState}), {Flags}",
                    relation.Thread.ManagedThreadId, relation.Thread.Name, relation.Thread.ThreadState,
                    relation.Parent.ManagedThreadId, relation.Parent.ThreadState, relation.Flags);
            }
        }

        /// <summary>
        /// The running threads started by the current thread, and the threads they started, and so
        /// on. With <paramref name="sameTransaction"/> only those that share the current thread's
        /// transaction.
        /// </summary>
        public static IEnumerable<Thread> GetChildsRecursive(bool sameTransaction)
        {
            var childs = new List<Thread>();
            var parents = new Queue<Thread>();
            parents.Enqueue(Thread.CurrentThread);
            while (parents.Count > 0)
            {
                var parent = parents.Dequeue();
                foreach (var relation in _relations.Values.Where(r => r.Parent == parent && r.Thread.IsAlive))
                {
                    if (sameTransaction && relation.Flags.HasFlag(RelationFlags.ChildUsesOwnTransaction))
                    {
                        continue;
                    }

                    childs.Add(relation.Thread);
                    parents.Enqueue(relation.Thread);
                }
            }

            return childs;
        }

        /// <summary>
        /// The service locator of the current thread, or null if the thread uses the root locator.
        /// </summary>
        public static ServiceLocator GetLocator()
        {
            return _locator;
        }

        /// <summary>
        /// Runs the action in a new thread that has a service locator of its own.
        /// </summary>
        /// <param name="action">The work.</param>
        /// <param name="startImmediately">True: the action runs at once and the call returns when it
        /// has run, as if it ran in place (an exception of the action is thrown again here). False:
        /// the thread runs on beside the caller and the call returns at once.</param>
        /// <param name="setApartmentStateManually">True to set the thread's apartment state to
        /// <paramref name="apartmentState"/> (STA if none is given).</param>
        /// <param name="isBackground">False keeps the process alive until the thread has run.</param>
        /// <param name="apartmentState">The apartment state to set.</param>
        /// <param name="threadName">The name of the thread.</param>
        /// <returns>The thread.</returns>
        public static Thread RunInNewThread(
            Action action,
            bool startImmediately = true,
            bool setApartmentStateManually = false,
            bool isBackground = true,
            ApartmentState? apartmentState = null,
            string threadName = null)
        {
            ExceptionDispatchInfo exception = null;
            var thread = CreateThread(RelationFlags.None, () =>
            {
                try
                {
                    action();
                }
                catch (ThreadAbortException)
                {
                }
                catch (Exception e)
                {
                    // An exception must not end the process: it goes to the waiting caller, or
                    // to the log when nobody waits.
                    if (startImmediately)
                    {
                        exception = ExceptionDispatchInfo.Capture(e);
                    }
                    else
                    {
                        e.LogException();
                    }
                }
            }, threadName);
            thread.IsBackground = isBackground;
            if (setApartmentStateManually)
            {
                thread.SetApartmentState(apartmentState ?? ApartmentState.STA);
            }

            thread.Start();
            if (startImmediately)
            {
                thread.Join();
                exception?.Throw();
            }

            return thread;
        }

        /// <summary>
        /// Runs the action in a new thread once the transaction open in the context's storage is
        /// finished; the action is told whether it was committed. Without an open transaction it
        /// runs at once (as committed).
        /// </summary>
        public static void RunInNewThreadAfterOpenTransactionIsFinished(IContext context, Func<bool, bool> action, bool startImmediately = true)
        {
            if (context?.Storage?.GetTransaction() is TransactionProxy transaction)
            {
                transaction.OnDispose += isCommited => RunInNewThread(() => action(isCommited), startImmediately);
                return;
            }

            RunInNewThread(() => action(true), startImmediately);
        }

        /// <summary>
        /// Runs the action for each item, each in a thread of its own, at most as many at once as
        /// there are processors, and returns when all have run. While it runs the action, a worker's
        /// locator is a child of the caller's, so it resolves the services the caller registered.
        /// </summary>
        public static void RunParallel<T>(IEnumerable<T> items, Action<T> action, Func<T, string> threadName = null, string name = null)
        {
            var threads = new List<Thread>();
            var callerLocator = ServiceLocator.Current;
            using (var slots = new SemaphoreSlim(Environment.ProcessorCount))
            {
                foreach (var item in items)
                {
                    slots.Wait();
                    threads.Add(RunInNewThread(() =>
                    {
                        var ownLocator = _locator;
                        var locator = new ServiceLocator(callerLocator, null);
                        _locator = locator;
                        try
                        {
                            action(item);
                        }
                        finally
                        {
                            _locator = ownLocator;
                            locator.Cleanup();
                            slots.Release();
                        }
                    }, false, false, true, null, threadName?.Invoke(item) ?? name));
                }

                foreach (var thread in threads)
                {
                    thread.Join();
                }
            }
        }

        /// <summary>
        /// Waits until the threads started by the current thread (and their childs) have ended.
        /// </summary>
        /// <returns>False if the time ran out first.</returns>
        public static bool WaitForAllChildThreads(int millisecondsTimeout)
        {
            var stopwatch = Stopwatch.StartNew();
            foreach (var child in GetChildsRecursive(false))
            {
                var remaining = millisecondsTimeout < 0
                    ? Timeout.Infinite
                    : Math.Max(0, millisecondsTimeout - (int)stopwatch.ElapsedMilliseconds);
                if (!child.Join(remaining))
                {
                    return false;
                }
            }

            return true;
        }

        private static void RunWithOwnLocator(Action action)
        {
            // The thread has no locator yet, so ServiceLocator.Current is the root locator.
            _locator = new ServiceLocator(ServiceLocator.Current, null);
            try
            {
                action();
            }
            finally
            {
                var locator = _locator;
                _locator = null;
                locator.Cleanup();
                _relations.TryRemove(Thread.CurrentThread.ManagedThreadId, out _);
            }
        }

        private sealed class ThreadRelation
        {
            public ThreadRelation(Thread thread, Thread parent, RelationFlags flags)
            {
                Thread = thread;
                Parent = parent;
                Flags = flags;
            }

            public RelationFlags Flags { get; }

            public Thread Parent { get; }

            public Thread Thread { get; }
        }
    }
}
