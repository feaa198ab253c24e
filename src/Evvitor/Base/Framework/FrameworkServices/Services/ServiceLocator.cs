/*
 * Manages a tree of service locators, each wrapping its own Unity container; lookups start at one
 * locator and walk up through its parents to the root. Current returns the locator supplied by
 * ThreadManager or, failing that, a lazily created process-wide root. Children enter the parent's
 * child table by a unique id. Cleanup disposes a container only once no children remain; otherwise
 * it marks the container for later disposal, and the last child to clean up finishes the job.
 * Registrations get default names so several registrations of one plugin type coexist, and
 * resolution gathers them all, ordered by IService.Sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Utilities;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using Unity.Resolution;

namespace Evvitor.Base.Framework.FrameworkServices.Services
{
    public class ServiceLocator
    {
        /// <summary>
        /// Only Container maps to a lifetime manager; PerThread throws NotSupportedException and
        /// PerRequest makes GetLifetimeManager return null.
        /// </summary>
        public enum Lifetime
        {
            Container,
            PerRequest,
            PerThread
        }

        /// <summary>
        /// Read-only view of one registration as built by GetServiceConfiguration, which fills
        /// Description with the registration name as well.
        /// </summary>
        public class RegistrationInfo
        {
            public RegistrationInfo(string name, string description, Type pluginType, Type concreteType)
            {
                Name = name;
                Description = description;
                PluginType = pluginType;
                ConcreteType = concreteType;
            }

            public Type ConcreteType { get; private set; }
            public string Description { get; private set; }

            public string Name { get; private set; }

            public Type PluginType { get; private set; }
        }

        /// <summary>
        /// Process-wide root locator, created by GetCurrent on first use and set back to null when
        /// that locator is cleaned up.
        /// </summary>
        private static ServiceLocator _current;
        /// <summary>
        /// Id source; Interlocked.Increment keeps ids unique across threads and makes the first id
        /// 1.
        /// </summary>
        private static int _nextId;
        /// <summary>
        /// Live child locators keyed by their id; while any remain, Cleanup defers disposing this
        /// container.
        /// </summary>
        private readonly ThreadsafeDictionary<int, ServiceLocator> _childLocators = new ThreadsafeDictionary<int, ServiceLocator>();
        private readonly IUnityContainer _container;
        private readonly int _id;
        private readonly ServiceLocator _parent;
        /// <summary>
        /// Set when Cleanup was requested while children were alive, so that a child's Cleanup can
        /// re-run Cleanup on this parent.
        /// </summary>
        private bool _markForDisposingContainer;

        internal ServiceLocator()
            : this(null, null)
        {
        }

        /// <summary>
        /// When oldLocator is given, its parent must have the same id as the root locator;
        /// otherwise the thread state is dumped to the system event log and an
        /// InvalidOperationException is thrown.
        /// </summary>
        internal ServiceLocator(ServiceLocator parent, ServiceLocator oldLocator)
        {
            _container = new UnityContainer();
            _id = Interlocked.Increment(ref _nextId);
            _parent = parent;

            _parent?._childLocators.TryAdd(_id, this);

            if (oldLocator != null)
            {
                ServiceLocator testParent = oldLocator._parent;
                if (testParent._id != _current._id)
                {
                    // If this happens, nested IDisposables might mess with this indirect stack.
                    ThreadManager.DebugDumpToLog(ExternalServices.SystemEventLog);
                    throw new InvalidOperationException(string.Format("Recurring Managed Thread Id {0} (testParent {1}; globalCurrent {2})", _id, oldLocator._id, _current._id));
                }
            }
        }

        /// <summary>
        /// A non-null locator from ThreadManager.GetLocator takes precedence over the shared root.
        /// </summary>
        public static ServiceLocator Current
        {
            get { return ThreadManager.GetLocator() ?? GetCurrent(); }
        }

        /// <summary>
        /// Synchronized on a static method locks the type, so concurrent first calls create only
        /// one root.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static ServiceLocator GetCurrent()
        {
            if (_current == null)
                _current = new ServiceLocator();

            return _current;
        }

        private static ContainerControlledLifetimeManager GetLifetimeManager(Lifetime lifetime)
        {
            switch (lifetime)
            {
                case Lifetime.Container:
                    return new ContainerControlledLifetimeManager();
                case Lifetime.PerThread:
                    throw new NotSupportedException("Currently, PerThread lifetime is not supported.");
            }

            return null;
        }

        /// <summary>
        /// Example: root R has children 2 and 3. R.Cleanup only sets the mark. Cleanup on 2 removes
        /// 2 and re-enters R.Cleanup, which defers again because 3 remains. Cleanup on 3 leaves R's
        /// table empty, so R's container is disposed and the root is cleared.
        /// </summary>
        public void Cleanup()
        {
            if (!_childLocators.IsEmpty())
            {
                _markForDisposingContainer = true;
                return;
            }

            if (_parent != null)
            {
                _parent._childLocators.TryRemove(_id);
                if (_parent._markForDisposingContainer)
                    _parent.Cleanup();
            }

            _container.Dispose();

            // Clearing the root lets the next GetCurrent build a fresh one.
            if (this == _current)
                _current = null;
        }

        public IEnumerable<ServiceType> GetAllServices<ServiceType>(Func<ServiceType, bool> filter = null)
        {
            return GetAllServicesPrivate(filter, null);
        }

        /// <summary>
        /// A limit of 1 stops walking up as soon as a container yields a match, so a nearer locator
        /// wins over its ancestors; the result is default when nothing matches.
        /// </summary>
        public ServiceType GetService<ServiceType>(Func<ServiceType, bool> filter = null)
        {
            IEnumerable<ServiceType> services = GetAllServicesPrivate(filter, 1);
            return services.FirstOrDefault();
        }

        /// <summary>
        /// Lists only this locator's own container registrations, not its parents'.
        /// </summary>
        public IEnumerable<RegistrationInfo> GetServiceConfiguration()
        {
            return _container.Registrations.Select(
                c => new RegistrationInfo(c.Name, c.Name, c.RegisteredType, c.MappedToType));
        }

        /// <summary>
        /// Walks from this locator up to the root and returns true at the first container that
        /// knows the type.
        /// </summary>
        public bool IsRegistered<TType>()
        {
            for (ServiceLocator container = this; container != null; container = container._parent)
            {
                if (container._container.IsRegistered<TType>())
                    return true;
            }

            return false;
        }

        public bool IsRegistered(Type type)
        {
            for (ServiceLocator container = this; container != null; container = container._parent)
            {
                if (container._container.IsRegistered(type))
                    return true;
            }

            return false;
        }

        public void RegisterInstance<TPlugin>(TPlugin instance, string name = null)
        {
            RegisterInstance(typeof(TPlugin), instance, name);
        }

        /// <summary>
        /// A null name becomes a fresh N-format GUID, so repeated instance registrations of one
        /// type never replace each other.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RegisterInstance(Type pluginType, object instance, string name = null)
        {
            _container.RegisterInstance(pluginType, name ?? Guid.NewGuid().ToString("N"), instance, GetLifetimeManager(Lifetime.Container));
        }

        public void RegisterType<TPlugin, TConcrete>(string name = null)
          where TConcrete : TPlugin
        {
            RegisterType(typeof(TPlugin), typeof(TConcrete), name);
        }

        /// <summary>
        /// The name falls back to the concrete type's assembly-qualified name, so registering the
        /// same concrete type again reuses that name; a GUID is used only when concreteType is
        /// null.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RegisterType(Type pluginType, Type concreteType, string name = null)
        {
            _container.RegisterType(pluginType, concreteType, name ?? concreteType?.AssemblyQualifiedName ?? Guid.NewGuid().ToString("N"), GetLifetimeManager(Lifetime.Container));
        }

        /// <summary>
        /// Registers without a name and without the container lifetime used by the other overloads;
        /// GetAllServicesPrivate's fallback resolves such unnamed mappings.
        /// </summary>
        public void RegisterType<TType>()
        {
            _container.RegisterType<TType>();
        }

        /// <summary>
        /// Same lookup as GetService; the class constraint lets a null result mean that nothing
        /// matched.
        /// </summary>
        public bool TryGetService<ServiceType>(out ServiceType service, Func<ServiceType, bool> filter = null)
          where ServiceType : class
        {
            service = GetAllServicesPrivate(filter, 1).FirstOrDefault();
            return service != null;
        }

        /// <summary>
        /// Adds each container's filtered matches while walking toward the root; the walk stops
        /// once the limit is reached, but one container may add more than the limit before the
        /// final sort and Take. Example: with limit 1, a child yielding Sequence 100 and 50 adds
        /// both and returns the 50 one; non-IService instances sort as Sequence 0.
        /// </summary>
        private IEnumerable<ServiceType> GetAllServicesPrivate<ServiceType>(Func<ServiceType, bool> filter, int? limit)
        {
            bool autoResolved = false;
            ServiceLocator container = this;
            List<ServiceType> instances = new List<ServiceType>();
            while (container != null && (!limit.HasValue || instances.Count < limit))
            {
                IEnumerable<ServiceType> queriedInstances = container._container.ResolveAll<ServiceType>();
                // Fallback for a type registered without a name: ResolveAll skips unnamed
                // defaults, so the single mapping is resolved directly, at most once along the
                // chain.
                if (queriedInstances.IsEmpty() && !autoResolved && container._container.IsRegistered<ServiceType>())
                {
                    IEnumerable<IContainerRegistration> registrations = container._container.Registrations.Where(r => r.RegisteredType == typeof(ServiceType));
                    // SingleOrDefault throws if this container holds several registrations for the
                    // type.
                    Type autoResolvedType = registrations.SingleOrDefault()?.MappedToType;

                    queriedInstances = ((ServiceType)container._container.Resolve(autoResolvedType)).YieldThis();
                    autoResolved = queriedInstances.IsNotEmpty();
                }

                if (filter != null)
                    queriedInstances = queriedInstances.Where(filter);

                instances.AddRange(queriedInstances);
                container = container._parent;
            }

            if (limit.HasValue)
                return instances.OrderBy(s => (s as IService)?.Sequence ?? 0).Take(limit.Value);
            return instances.OrderBy(s => (s as IService)?.Sequence ?? 0);
        }
    }
}
