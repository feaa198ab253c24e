using System;
using System.Collections.Generic;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.MemoryStorage;
using Xunit;

namespace Evvitor.Tests
{
    /// <summary>
    /// Covers plugin registration, context compilation, the per-context entity cache and
    /// ThreadManager threads, on memory storages.
    /// </summary>
    public class ContextTests
    {
        // The web application registers its plugins by type; storages are then opened by plugin name.
        [Fact]
        public void RegisteredPlugin_IsFoundByNameAndCreated()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));

            var plugin = PluginManager.GetInstance().Plugins["MemoryStorageProvider"];

            Assert.NotNull(plugin);
            Assert.True(plugin.IsStorageProvider);
            Assert.IsType<MemoryStorageProvider>(plugin.GetInstance());
            Assert.IsType<MemoryStorageProvider>(PluginExtensions.LoadStorageProvider("MemoryStorageProvider"));
        }

        // LoadStorageProvider relies on the indexer giving null for a name nobody registered.
        [Fact]
        public void UnknownPluginName_GivesNullAndNoStorageProvider()
        {
            Assert.Null(PluginManager.GetInstance().Plugins["NoSuchPlugin"]);
            // The indexer gives null, and LoadStorageProvider turns that into an
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => PluginExtensions.LoadStorageProvider("NoSuchPlugin"));
        }

        // FixedContext compiles its storage on creation; Compile tells the registered compilation
        // services in the fixed order and falls back to empty configuration objects.
        [Fact]
        public void Compile_OnMemoryStorage_RunsThroughInOrder()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            var compilation = new RecordingCompilation();

            using (ThreadManager.CreateCurrentThreadContext())
            {
                // Registered before FixedContext, whose constructor already compiles once.
                ServiceLocator.Current.RegisterInstance<IContextCompilation>(compilation);
                using (var context = new FixedContext(storage))
                {
                    // Drops the calls from that first compile, so only the explicit Compile is
                    // checked.
                    compilation.Calls.Clear();
                    context.Compile();

                    Assert.Equal(new[] { "OnCompiling", "OnConfiguring", "OnConfigured", "OnCompiled" }, compilation.Calls);
                    Assert.True(context.IsValid);
                    Assert.NotNull(context.Cache);
                    Assert.NotNull(context.Behaviours);
                    Assert.NotNull(context.Rules);
                }
            }
        }

        // Token and automation lookups are cached per context; a lookup that found nothing is tried again.
        [Fact]
        public void TryGetCachedEntity_CachesOnlyFoundEntities()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            using (var context = new FixedContext(storage))
            {
                var lookups = 0;
                // Both null lookups run, because nothing is cached for "missing".
                Assert.False(context.TryGetCachedEntity("missing", () => { lookups++; return (IEntity)null; }, out _));
                Assert.False(context.TryGetCachedEntity("missing", () => { lookups++; return (IEntity)null; }, out _));
                var user = new object();
                Assert.True(context.TryGetCachedEntity("user", () => { lookups++; return user; }, out var first));
                Assert.True(context.TryGetCachedEntity("user", () => { lookups++; return user; }, out var second));

                Assert.Same(first, second);
                // Two failed "missing" lookups plus one for "user"; the second "user" call is
                // served from the cache.
                Assert.Equal(3, lookups);
            }
        }

        // A thread started by the ThreadManager has its own service locator: what it registers does
        // not leak into the caller, and its exception reaches the waiting caller.
        [Fact]
        public void RunInNewThread_KeepsRegistrationsInThreadAndRethrows()
        {
            IContextService seenInThread = null;
            ThreadManager.RunInNewThread(() =>
            {
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(null));
                seenInThread = ServiceLocator.Current.GetService<IContextService>();
            });

            Assert.IsType<FixedContextService>(seenInThread);
            // The caller's locator does not hold the instance registered inside the thread.
            Assert.DoesNotContain(ServiceLocator.Current.GetAllServices<IContextService>(), s => s == seenInThread);
            // The exception thrown in the thread comes back to the caller with its type unchanged.
            Assert.Throws<InvalidOperationException>(() => ThreadManager.RunInNewThread(() => throw new InvalidOperationException()));
        }

        /// <summary>
        /// Records the hook names in the order Compile calls them.
        /// </summary>
        private sealed class RecordingCompilation : IContextCompilation
        {
            public List<string> Calls { get; } = new List<string>();

            public void OnCompiled(IContext context) => Calls.Add(nameof(OnCompiled));

            public void OnCompiling(IContext context) => Calls.Add(nameof(OnCompiling));

            public void OnConfigured(IContext context) => Calls.Add(nameof(OnConfigured));

            public void OnConfiguring(IContext context) => Calls.Add(nameof(OnConfiguring));
        }
    }
}
