/*
 * Covers the wiring every request relies on: plugins registered by type and opened by name, a
 * FixedContext over a memory storage and its compilation, per-context entity caching, per-thread
 * service locators, deferred permission recalculation, and attribute change handlers running on
 * two threads at once. Each test registers the MemoryStorageProvider itself and opens a storage
 * with a fresh identity, so it does not depend on what other tests ran before it. The two nested
 * classes are test doubles: one records compilation callbacks in call order, and the other is
 * built from configuration by its type name and counts its calls in static fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Evvitor;
using Evvitor.Base.Framework;
using Evvitor.Base.Framework.BusinessObjects;
using Evvitor.Base.Framework.FrameworkServices.Configuration.Rules;
using Evvitor.Base.Framework.FrameworkServices.Permissions;
using Evvitor.Base.Framework.FrameworkServices.Plugins;
using Evvitor.Base.Framework.FrameworkServices.Utilities;
using Evvitor.Base.Framework.FrameworkServices.Services;
using Evvitor.Base.Framework.Method;
using Evvitor.Base.Framework.Services;
using Evvitor.Base.Framework.Services.ContextService;
using Evvitor.Base.Framework.Utilities;
using Evvitor.Plugin.MemoryStorage;
using Xunit;

namespace Evvitor.Tests
{
    public class ContextTests
    {
        // The web application registers its plugins by type; storages are then opened by plugin name.
        [Fact]
        public void RegisteredPlugin_IsFoundByNameAndCreated()
        {
            // The plugin is registered in each test that needs it rather than once, so every test
            // works no matter which one xUnit runs first.
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));

            // The indexer key is the plugin type's name, the same name LoadStorageProvider is
            // given below.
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
            // The null the indexer gives for an unknown name becomes an ArgumentException here
            // instead of a null provider.
            Assert.Throws<ArgumentException>(() => PluginExtensions.LoadStorageProvider("NoSuchPlugin"));
        }

        // FixedContext compiles its storage on creation; Compile tells the registered compilation
        // services in the fixed order and falls back to empty configuration objects.
        [Fact]
        public void Compile_OnMemoryStorage_RunsThroughInOrder()
        {
            PluginManager.RegisterPlugin(typeof(MemoryStorageProvider));
            // A new Guid for the identity gives this storage a key no other test's storage shares,
            // and temporary=true is passed along with it.
            var storage = PluginExtensions.LoadStorage("MemoryStorageProvider", $"temporary=true;identity={Guid.NewGuid()}");
            var compilation = new RecordingCompilation();

            using (ThreadManager.CreateCurrentThreadContext())
            {
                // The recorder must be registered before the FixedContext constructor runs, or the
                // compilation done on creation would not reach it.
                ServiceLocator.Current.RegisterInstance<IContextCompilation>(compilation);
                using (var context = new FixedContext(storage))
                {
                    // Drops the four calls recorded by the constructor's compile, so the assertion
                    // sees only the explicit Compile.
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
                // A miss leaves nothing cached, so both lookups of "missing" run their factory:
                // lookups becomes 2.
                Assert.False(context.TryGetCachedEntity("missing", () => { lookups++; return (IEntity)null; }, out _));
                Assert.False(context.TryGetCachedEntity("missing", () => { lookups++; return (IEntity)null; }, out _));
                var user = new object();
                Assert.True(context.TryGetCachedEntity("user", () => { lookups++; return user; }, out var first));
                // The first "user" lookup ran its factory (lookups 3) and cached the result; this
                // one is served from the cache, so its factory never runs.
                Assert.True(context.TryGetCachedEntity("user", () => { lookups++; return user; }, out var second));

                Assert.Same(first, second);
                // 2 misses plus 1 found lookup give 3; a fourth call would mean found entities are
                // not cached.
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
                // This registration lives only in the new thread's locator; the caller's locator
                // is checked for it below.
                ServiceLocator.Current.RegisterInstance<IContextService>(new FixedContextService(null));
                seenInThread = ServiceLocator.Current.GetService<IContextService>();
            });

            Assert.IsType<FixedContextService>(seenInThread);
            Assert.DoesNotContain(ServiceLocator.Current.GetAllServices<IContextService>(), s => s == seenInThread);
            // The exception thrown inside the thread comes out of RunInNewThread with its own
            // type, not wrapped.
            Assert.Throws<InvalidOperationException>(() => ThreadManager.RunInNewThread(() => throw new InvalidOperationException()));
        }

        // A recalculation deferring scope that outlives the one it was opened in keeps what is raised after that one
        // closed and releases it itself: the user's recalculation runs and writes his permission string.
        [Fact]
        public void DeferringScope_OutlivingItsParent_ReleasesTheRecalculationsItCollects()
        {
            using (ThreadManager.CreateCurrentThreadContext())
            {
                var storage = ApiTestHost.CreateStorage();
                ApiTestHost.Configure(storage, @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes><AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" /></AttributeTypes>
  <UserTypes><UserType Key=""UTX_WebUser""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name"" /></AttributeTypes></UserType></UserTypes>
</MXML>", @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"">
  <FacetTypes>
    <FacetType Name=""Users"" DefaultView=""Grid"">
      <FacetViews><FacetView Key=""Grid"" Type=""Grid"" /></FacetViews>
      <ElementTypes><ElementType Name=""User""><Mappings><Mapping EntityTypeString=""UTX_WebUser"" Type=""User"" /></Mappings></ElementType></ElementTypes>
    </FacetType>
  </FacetTypes>
</RuleSet>", @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"" />", @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"" />");
                var user = storage.CreateTransientUser("reader");
                user.Type = "UTX_WebUser";
                user.EnsureOriginKey();
                user.SetRole(Role.Viewer);
                storage.StoreWithDependencies(user);
                using (var context = new FixedContext(storage))
                {
                    // The outer scope is opened with false and the inner with true; the test
                    // relies only on the inner one being disposed last.
                    var outer = new PermissionRecalculationDeferringScope(context, false);
                    var inner = new PermissionRecalculationDeferringScope(context, true);
                    // Closing the outer scope first leaves the inner one as the only open scope
                    // when the recalculation is raised.
                    outer.Dispose();
                    // Raised after its parent scope closed, this recalculation is collected by the
                    // inner scope and not run at once.
                    ProxyBase.Get(context, context.Storage.LoadByOriginKey<IUser>(user.OriginKey)).RecalculatePermissions(context, null);
                    // The inner scope's disposal must run the collected recalculation; otherwise
                    // the permission string read below stays null.
                    inner.Dispose();

                    // The user is loaded again from storage so the check sees what the released
                    // recalculation wrote.
                    Assert.NotNull(context.Storage.LoadByOriginKey<IUser>(user.OriginKey).GetPermissionString());
                }
                // The storage is not in a using block, so it is disposed here, while the thread
                // context is still open.
                storage.Dispose();
            }
        }

        // The storage of a context serves every request: a change of an attribute that another thread is handling at the
        // same time still runs its change handler, on its own thread.
        [Fact]
        public void AttributeChange_WhileAnotherThreadHandlesIt_RunsItsOwnHandler()
        {
            using (ThreadManager.CreateCurrentThreadContext())
            {
                var storage = ApiTestHost.CreateStorage();
                ApiTestHost.Configure(storage, @"<MXML xmlns=""http://schemas.minofen.example/configuration/v3"">
  <AttributeTypes><AttributeType Key=""AT_NAME"" DataType=""SingleLineText"" LanguageIndependent=""true"" /></AttributeTypes>
  <UserTypes><UserType Key=""UTX_WebUser""><AttributeTypes><AttributeType Key=""AT_NAME"" Kind=""Name""><ChangingEventHandler Implementation=""Evvitor.Tests.ContextTests+CountingChangingEventHandler"" /></AttributeType></AttributeTypes></UserType></UserTypes>
</MXML>", @"<RuleSet xmlns=""http://schemas.vendor.example/configuration/v3"" />", @"<Views xmlns=""http://schemas.vendor.example/configuration/v3"" />", @"<Strings xmlns=""http://schemas.symbioworld.com/configuration/v3"" />");
                var user = storage.CreateTransientUser("reader");
                user.Type = "UTX_WebUser";
                user.EnsureOriginKey();
                storage.StoreWithDependencies(user);
                using (var context = new FixedContext(storage))
                {
                    context.Storage.EnableForceValidation();
                    // The same reader instance is changed from both threads, so both changes go
                    // through one entity at once.
                    var reader = context.Storage.LoadByOriginKey<IUser>(user.OriginKey);
                    CountingChangingEventHandler.Calls = 0;
                    // The first handler call starts a second change on a new thread and waits for
                    // it, so that change runs while the first one is still inside its handler.
                    CountingChangingEventHandler.OnFirstCall = () => ThreadManager.RunInNewThread(() => reader.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, "Second"));

                    reader.SetAttributeValue("AT_NAME", CultureInfo.InvariantCulture, "First");

                    // One call for each thread; 1 would mean the second thread's change skipped
                    // its handler because the first thread was handling the attribute.
                    Assert.Equal(2, CountingChangingEventHandler.Calls);
                }
                storage.Dispose();
            }
        }

        // Counts its calls; the first call runs the given action before it returns.
        private sealed class CountingChangingEventHandler : IAttributeChangingEventHandler
        {
            /// <summary>
            /// The configuration names this handler only by type, so the test cannot give it an
            /// instance; the state is static and reset before each use.
            /// </summary>
            internal static int Calls;
            internal static Action OnFirstCall;

            public object OnValueChange(IEntity entity, string type, CultureInfo culture, object oldValue, object inputValue, HashSet<IEntity> changedEntities = null)
            {
                // Interlocked keeps the count exact while both threads increment it; only the call
                // that reaches 1 runs OnFirstCall, so the nested change does not start a third.
                if (Interlocked.Increment(ref Calls) == 1)
                {
                    OnFirstCall();
                }
                // The input is returned unchanged, so each value is stored exactly as it was set.
                return inputValue;
            }
        }

        /// <summary>
        /// Adds each callback's name as it is called, so the test can compare the call order with
        /// the expected sequence.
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
