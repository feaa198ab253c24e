using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evvitor.Base.Framework.Exceptions;
using Evvitor.Base.Framework.FrameworkServices.Storage.Hierarchies.HierarchyTree;
using Evvitor.Base.Framework.Utilities;
using Xunit;

namespace Evvitor.Tests
{
    public class CollectionsTests
    {
        // The configuration classes build their keyed dictionaries over the ordered lists once, in
        // their constructors; every later change of the list must show in them.
        [Fact]
        public void SyncableLinkedList_ChangesShowInTheDictionariesMadeFromIt()
        {
            var list = new SyncableLinkedList<string>();
            var byKey = list.CreateDictionary(s => s);
            var byInitial = list.CreateGroupedDictionary(s => s.Substring(0, 1));

            list.Add("apple");
            list.Add("cherry");
            list.AddAfter("apple", "avocado");
            list.Remove("cherry");

            Assert.Equal(new[] { "apple", "avocado" }, list.ToArray());
            Assert.True(byKey.ContainsKey("AVOCADO"));
            Assert.False(byKey.ContainsKey("cherry"));
            Assert.Equal(new[] { "apple", "avocado" }, byInitial["a"]);

            list.Clear();
            Assert.Empty(byKey);
        }

        public class OrderedConfiguration
        {
            public OrderedConfiguration()
            {
                ByName = Items.CreateDictionary(s => s);
            }

            [System.Xml.Serialization.XmlArray("Items")]
            [System.Xml.Serialization.XmlArrayItem("Item")]
            public SyncableLinkedList<string> Items { get; } = new SyncableLinkedList<string>();

            [System.Xml.Serialization.XmlIgnore]
            public System.Collections.ObjectModel.ReadOnlyDictionary<string, string> ByName { get; }
        }

        // The configuration XML (rule sets, views, method) fills the get-only ordered lists
        // through Add; the dictionaries made in the constructor must see those items.
        [Fact]
        public void SyncableLinkedList_FilledByTheXmlSerializer_FillsItsDictionary()
        {
            var xml = "<OrderedConfiguration><Items><Item>Process</Item><Item>Function</Item></Items></OrderedConfiguration>";
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(OrderedConfiguration));

            var configuration = (OrderedConfiguration)serializer.Deserialize(new System.IO.StringReader(xml));

            Assert.Equal(new[] { "Process", "Function" }, configuration.Items.ToArray());
            Assert.True(configuration.ByName.ContainsKey("function"));
        }

        // Customizations sort group items in with AddBefore/AddAfter and walk the nodes.
        [Fact]
        public void SyncableLinkedList_AddBeforeAndAfterKeepTheOrderSeenThroughTheNodes()
        {
            var list = new SyncableLinkedList<int> { 2, 4 };
            list.AddBefore(2, 1);
            list.AddAfter(2, 3);

            var values = new System.Collections.Generic.List<int>();
            for (var node = list.First; node != null; node = node.Next)
            {
                values.Add(node.Value);
            }

            Assert.Equal(new[] { 1, 2, 3, 4 }, values);
        }

        [Fact]
        public void SyncableLinkedList_AddAfterAnItemNotInTheList_Throws()
        {
            var list = new SyncableLinkedList<string>();
            var lookup = list.CreateDictionary(s => s);
            list.Add("a");

            Assert.Throws<ParameterException>(() => list.AddAfter("x", "b"));
            Assert.Equal(new[] { "a" }, list.ToArray());
            Assert.Single(lookup);
        }

        [Fact]
        public void SyncableHashSet_AddingAnItemTwice_DoesNotBreakItsDictionary()
        {
            var set = new SyncableHashSet<string>();
            var lookup = set.CreateDictionary(s => s);

            Assert.True(set.Add("a"));
            Assert.False(set.Add("a"));
            Assert.Single(lookup);
        }

        // With the lock flag the factory of a key runs once, however many threads ask at once
        // (the storage pool loads each storage only once this way).
        [Fact]
        public void ThreadsafeDictionary_GetOrAddWithLock_CallsTheFactoryOnce()
        {
            var dictionary = new ThreadsafeDictionary<string, object>();
            var calls = 0;
            Func<string, object> factory = k =>
            {
                Interlocked.Increment(ref calls);
                Thread.Sleep(50);
                return new object();
            };

            var results = Enumerable.Range(0, 8)
                                    .Select(_ => Task.Run(() => dictionary.GetOrAdd("key", factory, true, true)))
                                    .Select(t => t.Result)
                                    .ToArray();

            Assert.Equal(1, calls);
            Assert.All(results, r => Assert.Same(results[0], r));
        }

        [Fact]
        public void ThreadsafeDictionary_NullFromTheFactory_IsStoredOnlyWhenAsked()
        {
            var dictionary = new ThreadsafeDictionary<int, string>();

            Assert.Null(dictionary.GetOrAdd(1, _ => null, true, false));
            Assert.False(dictionary.ContainsKey(1));
            Assert.Null(dictionary.GetOrAdd(1, _ => null, true, true));
            Assert.True(dictionary.ContainsKey(1));
        }

        // The memory storage keeps its permission redirects as JSON of these collections.
        [Fact]
        public void ThreadsafeDictionaryOfConcurrentHashSets_ReadBackFromJson()
        {
            var permissions = new ThreadsafeDictionary<string, ConcurrentHashSet<(string OriginKey, int PermissionType)>>();
            permissions.GetOrAdd("user", _ => new ConcurrentHashSet<(string, int)>()).Add(("e1", 2));

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(permissions);
            var back = Newtonsoft.Json.JsonConvert.DeserializeObject<ThreadsafeDictionary<string, ConcurrentHashSet<(string OriginKey, int PermissionType)>>>(json);

            Assert.Equal(("e1", 2), Assert.Single(back["user"]));
        }

        [Fact]
        public void OrderedSet_KeepsTheFirstOrderAndDropsRepeats()
        {
            var states = new OrderedSet<string>("Draft Review Draft Released".Split(' '));

            Assert.Equal(new[] { "Draft", "Review", "Released" }, states.ToArray());
        }

        // A storage import moves existing hierarchy nodes below the parents of the source storage;
        // a node moved below its own grandchild must be refused, not cut off from the roots in a loop.
        [Fact]
        public void HierarchyTree_MoveBelowAGrandchild_IsRefused()
        {
            var tree = new HierarchyTree<string, string>();
            tree.InsertOrUpdate("process", "Process");
            tree.InsertOrUpdate("process", "function", "Function");
            tree.InsertOrUpdate("function", "step", "Step");

            Assert.Throws<InvalidOperationException>(() => tree.Move("process", "step"));
            Assert.Equal(new[] { "function", "process" }, tree.GetAncestorKeys("step"));
        }
    }
}
