/*
 * Runs each GroupedAssetManager job and rule as an xUnit fact against the in-memory Addressables
 * catalog, reading the static live-handle counts to see when a key was actually loaded or
 * released. Every fact uses GUID-prefixed keys, or the keys "missing" and "missing into", which
 * are never put into the catalog. Warnings that the library logs with Debug.LogWarning are read
 * back by capturing Console output. Exceptions from loads that take a callback or a collection are
 * gathered by a custom SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Galnefen.AssetManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// The stand-in's catalog and handle counts are shared, and warnings are read from the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galnefen.AssetManagement.Tests {
    public class GroupedAssetManagerTests {
        public class Health : Component {}

        /// <summary>
        /// xUnit builds a new class instance for each fact, so each fact starts with an empty
        /// manager and no records left over from another.
        /// </summary>
        private readonly GroupedAssetManager manager = new GroupedAssetManager();

        /// <summary>
        /// Puts a plain asset into the catalog under a key of this test's own.
        /// </summary>
        private static string AddAsset(string key) {
            // The catalog is static and never cleared, so the GUID prefix, as in "<guid>/a", keeps
            // facts from sharing keys or handle counts.
            key = Guid.NewGuid() + "/" + key;
            Addressables.AddToCatalog(key, new UnityEngine.Object() { name = key });
            return key;
        }

        /// <summary>
        /// Runs the action with the console captured, and returns what it printed.
        /// </summary>
        private static async Task<string> CaptureConsole(Func<Task> action) {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try {
                await action();
            } finally {
                // Restoring in finally keeps a failing action from leaving later facts writing
                // into this StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Records what async void methods throw, as Unity's context does, instead of ending the process.
        /// </summary>
        private class RecordingContext : SynchronizationContext {
            public List<Exception> exceptions = new List<Exception>();

            /// <summary>
            /// Runs the callback inline, so an exception posted here is recorded before the posting
            /// call returns.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) {
                try {
                    callback(state);
                } catch (Exception exception) {
                    exceptions.Add(exception);
                }
            }
        }

        // ---------- Jobs ----------
        [Fact]
        public async Task LoadsIntoGroupWithTaskCallbackAndIntoForms() {
            string a = AddAsset("a"), b = AddAsset("b");
            UnityEngine.Object fromTask = await manager.Load<UnityEngine.Object>(a, AssetGroup.Menu);
            UnityEngine.Object fromCallback = null;
            // The catalog's loads complete at once, so the callback has run by the time the
            // assertions below read fromCallback.
            manager.Load<UnityEngine.Object>(a, AssetGroup.Level, (asset) => { fromCallback = asset; });
            var collection = new List<UnityEngine.Object>();
            manager.LoadInto(b, AssetGroup.Menu, collection);

            Assert.Equal(a, fromTask.name);
            Assert.Same(fromTask, fromCallback);
            Assert.Equal(b, Assert.Single(collection).name);
            // One load per key, however many groups ask for it.
            Assert.Equal(1, Addressables.LiveHandleCount(a));
        }

        [Fact]
        public async Task InstantiatesPrefabAsGameObjectAndAsComponent() {
            string key = Guid.NewGuid() + "/Enemy";
            var prefab = new GameObject("Enemy");
            Health prefabHealth = prefab.AddComponent<Health>();
            Addressables.AddToCatalog(key, prefab);

            GameObject instance = await manager.Instantiate<GameObject>(key, AssetGroup.Level);
            Health health = await manager.Instantiate<Health>(key, AssetGroup.Level);

            Assert.NotSame(prefab, instance);
            Assert.NotNull(instance.GetComponent<Health>());
            Assert.NotSame(prefabHealth, health);
            Assert.NotSame(prefab, health.gameObject);
            // Both instantiations used the same key, so Level holds one record and the wait counts
            // 1.
            Assert.Equal(1, await manager.WaitUntilLoaded(AssetGroup.Level));
        }

        [Fact]
        public async Task WaitUntilLoadedCountsOnlyThatGroup() {
            await manager.Load<UnityEngine.Object>(new[] { AddAsset("a"), AddAsset("b") }, AssetGroup.Menu);
            await manager.Load<UnityEngine.Object>(AddAsset("c"), AssetGroup.Level);

            // The record that c made in Level is not counted in Menu's total.
            Assert.Equal(2, await manager.WaitUntilLoaded(AssetGroup.Menu));
        }

        [Fact]
        public async Task WaitUntilAllGroupsLoadedCountsEveryGroup() {
            await manager.Load<UnityEngine.Object>(AddAsset("a"), AssetGroup.Menu);
            await manager.Load<UnityEngine.Object>(AddAsset("b"), AssetGroup.Level);

            Assert.Equal(2, await manager.WaitUntilAllGroupsLoaded());
        }

        [Fact]
        public async Task UnloadReleasesSharedAssetWithLastGroup() {
            string a = AddAsset("a");
            await manager.Load<UnityEngine.Object>(a, AssetGroup.Menu);
            await manager.Load<UnityEngine.Object>(a, AssetGroup.Level);

            // Level still holds the asset, so unloading Menu releases nothing and its one handle
            // stays live.
            Assert.Equal(0, manager.Unload(AssetGroup.Menu));
            Assert.Equal(1, Addressables.LiveHandleCount(a));
            Assert.Equal(1, manager.Unload(AssetGroup.Level));
            Assert.Equal(0, Addressables.LiveHandleCount(a));
        }

        [Fact]
        public async Task UngroupedLoadKeepsAssetUntilUnloadedByAddress() {
            string a = AddAsset("a");
            await manager.Load<UnityEngine.Object>(a, AssetGroup.Menu);
            UnityEngine.Object[] loaded = await manager.LoadAssets<UnityEngine.Object>(new[] { a }, false);

            Assert.Equal(a, Assert.Single(loaded).name);
            // The ungrouped load from LoadAssets keeps the record, so unloading Menu releases
            // nothing.
            Assert.Equal(0, manager.Unload(AssetGroup.Menu));
            Assert.Equal(1, Addressables.LiveHandleCount(a));
            Assert.True(manager.Unload(a));
            Assert.Equal(0, Addressables.LiveHandleCount(a));
        }

        // ---------- Rules ----------
        [Fact]
        public async Task WaitCountsEachRecordOnceUntilItIsUnloaded() {
            string a = AddAsset("a");
            await manager.Load<UnityEngine.Object>(a, AssetGroup.Menu);
            Assert.Equal(1, await manager.WaitUntilLoaded(AssetGroup.Menu));
            // A record already counted by an earlier wait is not counted again, either by a group
            // wait or by the wait over all groups.
            Assert.Equal(0, await manager.WaitUntilLoaded(AssetGroup.Menu));
            Assert.Equal(0, await manager.WaitUntilAllGroupsLoaded());

            manager.Unload(AssetGroup.Menu);
            await manager.Load<UnityEngine.Object>(a, AssetGroup.Menu);
            // Unloading dropped the record, so the reload makes a new one that is counted again.
            Assert.Equal(1, await manager.WaitUntilLoaded(AssetGroup.Menu));
        }

        [Fact]
        public async Task WaitSwallowsMissingTaskFormLoadWhileItsTaskFaults() {
            // The type hint "Texture" is expected to appear in the exception message checked
            // below.
            Task<UnityEngine.Object> missing = manager.Load<UnityEngine.Object>("missing", AssetGroup.Menu, "Texture");

            string output = await CaptureConsole(async () => {
                // The wait counts the failed record as 1 and logs its exception as a warning,
                // while the load's own task still faults below.
                Assert.Equal(1, await manager.WaitUntilLoaded(AssetGroup.Menu));
            });
            AssetLoadException exception = await Assert.ThrowsAsync<AssetLoadException>(() => missing);

            Assert.Contains("Swallowed exception", output);
            Assert.Contains("\"missing\"", exception.Message);
            Assert.Contains("Texture", exception.Message);
        }

        [Fact]
        public async Task WaitFaultsOnMissingKeyLoadedWithSwallowingOff() {
            var context = new RecordingContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            try {
                // The failures from these forms reach the recording context, and both groups'
                // waits fault below instead of logging a warning.
                manager.Load<UnityEngine.Object>("missing", AssetGroup.Menu, (asset) => {});
                manager.LoadInto("missing into", AssetGroup.Level, new List<UnityEngine.Object>());
            } finally {
                // Restored in finally so later facts don't run under the recording context.
                SynchronizationContext.SetSynchronizationContext(previous);
            }

            Assert.Equal(2, context.exceptions.Count);
            Assert.All(context.exceptions, (exception) => { Assert.IsType<AssetLoadException>(exception); });
            await Assert.ThrowsAsync<AssetLoadException>(() => manager.WaitUntilLoaded(AssetGroup.Menu));
            await Assert.ThrowsAsync<AssetLoadException>(() => manager.WaitUntilAllGroupsLoaded());
        }

        [Fact]
        public async Task LoadAssetsSwallowsFailuresOnlyWhenAsked() {
            string a = AddAsset("a");
            UnityEngine.Object[] loaded = null;

            string output = await CaptureConsole(async () => {
                // With swallowing on, the missing key leaves null in its slot and the warning
                // names the key, while the first slot still holds the loaded asset.
                loaded = await manager.LoadAssets<UnityEngine.Object>(new[] { a, "missing" }, true);
            });

            Assert.Equal(a, loaded[0].name);
            Assert.Null(loaded[1]);
            Assert.Contains("missing", output);
            // A plain Object asked for as GameObject gives the default value, which is turned into
            // an AssetLoadException, and with swallowing off the task faults.
            await Assert.ThrowsAsync<AssetLoadException>(
                () => manager.LoadAssets<GameObject>(new[] { AddAsset("not a prefab") }, false)
            );
        }

        [Fact]
        public async Task UnloadByAddressNeedsTheAddressOfTheLoad() {
            string a = AddAsset("a");
            // The AssetReference form loads without an address, so Unload(a) below can't find the
            // record.
            await manager.Load<UnityEngine.Object>(new AssetReference(a), AssetGroup.Menu);

            Assert.False(manager.Unload("never loaded"));
            Assert.False(manager.Unload(a));

            // A later ungrouped load with the address makes the asset reachable by it.
            await manager.LoadAssets<UnityEngine.Object>(new[] { a }, false);
            // The record survives the group's unload because of the ungrouped load, and it now
            // carries address a from that load.
            manager.Unload(AssetGroup.Menu);
            Assert.True(manager.Unload(a));
            // A count of 0 shows that the single handle for the key was released.
            Assert.Equal(0, Addressables.LiveHandleCount(a));
        }
    }
}
