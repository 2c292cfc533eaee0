/*
 * Tracks which named groups hold each addressable asset, on top of a base manager that does the
 * actual loading, so that an asset is released only when no group and no ungrouped load still
 * claims it. Every public load, instantiate and load-into method ends up in LoadGroupedAsset,
 * which records the group in the groupedAssets table and then calls the base load directly. Loads
 * that come in through the overridden LoadAsset instead mark the key in ungroupedAssets. The wait
 * methods collect the base manager's progress tasks for the recorded keys. Unload removes a group
 * from each record and then asks IsAssetInUseAnywhere whether the base unload may run. Both tables
 * are keyed by the string form of the reference's RuntimeKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Galnefen.AssetManagement {
    /// <summary>
    /// Contains several methods for loading, instantiating, and unloading assets, and for waiting until assets are done
    /// loading.
    /// <para/>
    /// This class wraps AssetManager.Load(), which is a system that lets the developer specify and load a
    /// collection of assets. Each of these collections are called "groups."
    /// <para/>
    /// This class lets you load assets using AssetGroups. You can load the same asset in multiple groups. The asset only
    /// actually gets unloaded after all groups that contain it have unloaded it.
    /// <para/>
    /// For example, if there are two groups "a" and "b" that both load an asset at "Assets/Prefabs/Enemy.prefab", then
    /// the asset will only be unloaded after both groups have been unloaded. Effectively, the groups share a "reference
    /// count."
    /// <para/>
    /// All loading methods are asynchronous. See the method descriptions for detailed explanations.
    /// </summary>
    public class GroupedAssetManager : AssetManager {
        // ---------- Loading ----------
        /// <summary>
        /// Loads all of the assets with the specified addresses, and adds them to the specified group.
        /// Returns a task that yields an array of the loaded assets once they're done loading.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="addresses">Keys of the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        public Task<AssetType[]> Load<AssetType>(IEnumerable<string> addresses, AssetGroup group,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Task.WhenAll enumerates the Select right away, so every load starts during this
            // call. The result array keeps input order: ["a","b"] yields [assetA, assetB] even if
            // b finishes first. An empty sequence gives an already completed task with an empty
            // array. Each element goes through the single-address Task overload, so every key is
            // recorded with exception swallowing turned on for the wait methods.
            return Task.WhenAll(addresses.Select(
                (address) => { return Load<AssetType>(address, group, assetTypeHint); }
            ));
        }

        /// <summary>
        /// Loads all of the assets with the specified references, and adds them to the specified group.
        /// Returns a task that yields an array of the loaded assets once they're done loading.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="references">AssetReferences to the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        public Task<AssetType[]> Load<AssetType>(IEnumerable<AssetReference> references, AssetGroup group,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Same as the address version, but each element goes through the single-reference
            // overload, so the base load receives a null address for every asset.
            return Task.WhenAll(references.Select(
                (reference) => { return Load<AssetType>(reference, group, assetTypeHint); }
            ));
        }

        /// <summary>
        /// Receives one finished asset; the overloads that take several keys invoke it once per
        /// asset, never with an array.
        /// </summary>
        public delegate void LoadCallback<AssetType>(AssetType asset);

        /// <summary>
        /// Loads the specified asset and adds it to the specified group. Unlike Task-based loading methods, this runs a
        /// callback when the asset is done loading, rather than returning a Task.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="address">Key of the asset to load.</param>
        /// <param name="group">Group to add the asset to.</param>
        /// <param name="callback">
        /// Function to run when the asset is done loading. Passes in the asset as an argument.
        /// </param>
        public async void Load<AssetType>(string address, AssetGroup group, LoadCallback<AssetType> callback,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Passes false for swallowing, so a missing asset at this key makes WaitUntilLoaded on
            // the group fail, unless some other load of the same key turned swallowing on. Being
            // async void, the method returns at the first await. The caller can neither await it
            // nor catch a load failure, and the callback runs only if loadAssetTask yields a
            // value.
            callback(await LoadGroupedAsset<AssetType, AssetGroup>(
                new AssetReference(address), address, group, groupedAssets, false, assetTypeHint
            ).loadAssetTask);
        }

        /// <summary>
        /// Loads the specified asset and adds it to the specified group. Unlike Task-based loading methods, this runs a
        /// callback when the asset is done loading, rather than returning a Task.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="reference">AssetReference to the asset to load and add to the group.</param>
        /// <param name="group">Group to add the asset to.</param>
        /// <param name="callback">
        /// Function to run when the asset is done loading. Passes in the asset as an argument.
        /// </param>
        public async void Load<AssetType>(AssetReference reference, AssetGroup group, LoadCallback<AssetType> callback,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Unlike the string overload, this passes a null address, so the base manager gets no
            // address for this asset.
            callback(
                await LoadGroupedAsset<AssetType, AssetGroup>(reference, null, group, groupedAssets, false, assetTypeHint).loadAssetTask
            );
        }

        /// <summary>
        /// Loads the specified assets and adds them to the specified group. Unlike Task-based loading methods, this runs
        /// a callback when the assets are done loading, rather than returning a Task.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="addresses">Keys of the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        /// <param name="callback">
        /// Function to run when the assets are done loading. Passes in the assets as an argument.
        /// </param>
        public void Load<AssetType>(IEnumerable<string> addresses, AssetGroup group, LoadCallback<AssetType> callback,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Starts one independent async load per address and returns at once. The callback
            // fires once per asset in completion order, which can differ from the input order, and
            // nothing signals that all of them are done. An empty sequence never runs the
            // callback.
            foreach (string address in addresses) Load(address, group, callback, assetTypeHint);
        }

        /// <summary>
        /// Loads the specified assets and adds them to the specified group. Unlike Task-based loading methods, this runs
        /// a callback when the assets are done loading, rather than returning a Task.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="references">AssetReferences to the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        /// <param name="callback">
        /// Function to run when the assets are done loading. Passes in the assets as an argument.
        /// </param>
        public void Load<AssetType>(IEnumerable<AssetReference> references, AssetGroup group, LoadCallback<AssetType> callback,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Same fan-out as the address version; each callback fires whenever its own reference
            // finishes.
            foreach (AssetReference reference in references) Load(reference, group, callback, assetTypeHint);
        }

        // ---------- Load Into ----------
        /// <summary>
        /// Loads the specified asset, and then adds it to the specified collection.
        /// </summary>
        /// <param name="address">Key of the asset to load.</param>
        /// <param name="group">Group to add the asset to.</param>
        /// <param name="collection">Collection to add the asset into.</param>
        public async void LoadInto<AssetType>(
            string address, AssetGroup group, ICollection<AssetType> collection,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // The asset is added only after its own load completes, so the collection fills
            // gradually, and nothing is added if the awaited task faults. Swallowing is off for
            // this key unless another load turned it on.
            collection.Add(await LoadGroupedAsset<AssetType, AssetGroup>(
                new AssetReference(address), address, group, groupedAssets, false, assetTypeHint
            ).loadAssetTask);
        }

        /// <summary>
        /// Loads the specified asset, and then adds it to the specified collection.
        /// </summary>
        /// <param name="reference">AssetReference to the asset to load.</param>
        /// <param name="group">Group to add the asset to.</param>
        /// <param name="collection">Collection to add the asset into.</param>
        public async void LoadInto<AssetType>(
            AssetReference reference, AssetGroup group, ICollection<AssetType> collection,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Reference form of the call above; the base load receives a null address.
            collection.Add(await LoadGroupedAsset<AssetType, AssetGroup>(
                reference, null, group, groupedAssets, false, assetTypeHint
            ).loadAssetTask);
        }

        /// <summary>
        /// Loads the specified assets, and adds each one to the specified collection once it's done loading.
        /// </summary>
        /// <param name="addresses">Keys of the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        /// <param name="collection">Collection to add the assets into.</param>
        public void LoadInto<AssetType>(
            IEnumerable<string> addresses, AssetGroup group, ICollection<AssetType> collection,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Items reach the collection in completion order, not in address order. The method
            // returns before any item is added, so a caller who needs the full collection has to
            // wait on the group, for example with WaitUntilLoaded.
            foreach (string address in addresses) LoadInto<AssetType>(address, group, collection, assetTypeHint);
        }

        /// <summary>
        /// Loads the specified assets, and adds each one to the specified collection once it's done loading.
        /// </summary>
        /// <param name="references">AssetReferences to the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        /// <param name="collection">Collection to add the assets into.</param>
        public void LoadInto<AssetType>(
            IEnumerable<AssetReference> references, AssetGroup group, ICollection<AssetType> collection,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Each iteration starts its own async void load; completed assets land in the shared
            // collection one by one.
            foreach (AssetReference reference in references) {
                LoadInto(reference, group, collection, assetTypeHint);
            }
        }

        // ---------- Instantiate ----------
        /// <summary>
        /// Loads the specified assets (which are assumed to be GameObjects), instantiates them, and adds them to the
        /// specified group.
        /// Returns a task that yields an array of the loaded assets once they're done loading.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="addresses">Keys of the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        public Task<AssetType[]> Instantiate<AssetType>(IEnumerable<string> addresses, AssetGroup group,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // The underlying load always asks for a GameObject, whatever AssetType is. AssetType
            // only sets how InstantiateAsset hands back each instance. The group records the key
            // of the loaded GameObject, and the result array follows input order as with Load.
            return Task.WhenAll(addresses.Select(
                (address) => { return Instantiate<AssetType>(address, group, assetTypeHint); }
            ));
        }

        /// <summary>
        /// Loads the specified assets (which are assumed to be GameObjects), instantiates them, and adds them to the
        /// specified group.
        /// Returns a task that yields an array of the loaded assets once they're done loading.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="references">AssetReferences to the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        public Task<AssetType[]> Instantiate<AssetType>(IEnumerable<AssetReferenceGameObject> references, AssetGroup group,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Reference form of the call above; each element goes through the single-reference
            // Task overload, which turns swallowing on.
            return Task.WhenAll(references.Select(
                (reference) => { return Instantiate<AssetType>(reference, group, assetTypeHint); }
            ));
        }

        /// <summary>
        /// Loads the specified asset (which is assumed to be a GameObject), instantiates it, and then adds it to
        /// the specified group. Unlike Task-based loading methods, this runs a callback when the asset is done loading,
        /// rather than returning a Task.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="address">Key of the asset to load.</param>
        /// <param name="group">Group to add the asset to.</param>
        /// <param name="callback">
        /// Function to run when the asset is done loading. Passes in the instance as an argument.
        /// </param>
        public async void Instantiate<AssetType>(
            string address, AssetGroup group, LoadCallback<AssetType> callback,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // The key loaded as a GameObject is added to the group, with swallowing off. The
            // callback receives the value of InstantiateAsset's task, not the loaded GameObject
            // itself.
            callback(await InstantiateAsset<AssetType>(LoadGroupedAsset<GameObject, AssetGroup>(
                new AssetReference(address), address, group, groupedAssets, false, assetTypeHint
            )));
        }

        /// <summary>
        /// Loads the specified asset (which is assumed to be a GameObject), instantiates it, and then adds it to the
        /// specified group. Unlike Task-based loading methods, this runs a callback when the asset is done loading,
        /// rather than returning a Task.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="reference">AssetReference to the asset to load and add to the group.</param>
        /// <param name="group">Group to add the asset to.</param>
        /// <param name="callback">
        /// Function to run when the asset is done loading. Passes in the instance as an argument.
        /// </param>
        public async void Instantiate<AssetType>(
            AssetReferenceGameObject reference, AssetGroup group, LoadCallback<AssetType> callback,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // The reference form passes a null address to the base load; otherwise it matches the
            // address overload above.
            callback(await InstantiateAsset<AssetType>(LoadGroupedAsset<GameObject, AssetGroup>(
                reference, null, group, groupedAssets, false, assetTypeHint
            )));
        }

        /// <summary>
        /// Loads the specified assets (which are assumed to be GameObjects), instantiates them, and adds them to the
        /// specified group. Unlike Task-based loading methods, this runs a callback when the assets are done loading,
        /// rather than returning a Task.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="addresses">Keys of the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        /// <param name="callback">
        /// Function to run when the assets are done loading. Passes in the instances as an argument.
        /// </param>
        public void Instantiate<AssetType>(
            IEnumerable<string> addresses, AssetGroup group, LoadCallback<AssetType> callback,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Fire-and-forget, one instantiation per address. Callbacks come in completion order,
            // and an empty sequence runs none.
            foreach (string address in addresses) Instantiate(address, group, callback, assetTypeHint);
        }

        /// <summary>
        /// Loads the specified assets (which are assumed to be GameObjects), instantiates them, and adds them to the
        /// specified group. Unlike Task-based loading methods, this runs a callback when the assets are done loading,
        /// rather than returning a Task.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="references">AssetReferences to the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        /// <param name="callback">
        /// Function to run when the assets are done loading. Passes in the instances as an argument.
        /// </param>
        public void Instantiate<AssetType>(
            IEnumerable<AssetReferenceGameObject> references, AssetGroup group, LoadCallback<AssetType> callback,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Each reference starts its own async void instantiation; the method returns before
            // any of them finish.
            foreach (AssetReferenceGameObject reference in references) Instantiate(reference, group, callback, assetTypeHint);
        }

        // ---------- Instantiate Into ----------
        /// <summary>
        /// Loads and instantiates the specified asset, and then adds it to the specified collection.
        /// </summary>
        /// <param name="address">Key of the asset to load.</param>
        /// <param name="group">Group to add the asset to.</param>
        /// <param name="collection">Collection to add the asset's instance into.</param>
        public async void InstantiateInto<AssetType>(
            string address, AssetGroup group, ICollection<AssetType> collection,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Adds the value of InstantiateAsset's task once it completes; if loading or
            // instantiation faults, nothing is added.
            collection.Add(await InstantiateAsset<AssetType>(LoadGroupedAsset<GameObject, AssetGroup>(
                new AssetReference(address), address, group, groupedAssets, false, assetTypeHint
            )));
        }

        /// <summary>
        /// Loads and instantiates the specified asset, and then adds it to the specified collection.
        /// </summary>
        /// <param name="reference">AssetReference to the asset to load.</param>
        /// <param name="group">Group to add the asset to.</param>
        /// <param name="collection">Collection to add the asset's instance into.</param>
        public async void InstantiateInto<AssetType>(
            AssetReferenceGameObject reference, AssetGroup group, ICollection<AssetType> collection,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Reference form of the call above; the base load receives a null address.
            collection.Add(await InstantiateAsset<AssetType>(LoadGroupedAsset<GameObject, AssetGroup>(
                reference, null, group, groupedAssets, false, assetTypeHint
            )));
        }

        /// <summary>
        /// Loads and instantiates the specified assets, and then adds each instance to the specified collection once
        /// it's done loading.
        /// </summary>
        /// <param name="addresses">Keys of the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        /// <param name="collection">Collection to add the assets' instances into.</param>
        public void InstantiateInto<AssetType>(
            IEnumerable<string> addresses, AssetGroup group, ICollection<AssetType> collection,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Instances reach the collection in completion order, and the method returns before
            // any of them are added.
            foreach (string address in addresses) InstantiateInto(address, group, collection, assetTypeHint);
        }

        /// <summary>
        /// Loads and instantiates the specified assets, and then adds each instance to the specified collection once
        /// it's done loading.
        /// </summary>
        /// <param name="references">AssetReferences to the assets to load.</param>
        /// <param name="group">Group to add the assets to.</param>
        /// <param name="collection">Collection to add the assets' instances into.</param>
        public void InstantiateInto<AssetType>(
            IEnumerable<AssetReferenceGameObject> references, AssetGroup group, ICollection<AssetType> collection,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // One independent instantiation per reference, all sharing the same collection.
            foreach (AssetReferenceGameObject reference in references) {
                InstantiateInto(reference, group, collection, assetTypeHint);
            }
        }

        // ---------- Load Single ----------
        /// <summary>
        /// Loads the specified asset and adds it to the specified group.
        /// Returns a task that yields the loaded asset once it's done loading.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="address">Key of the asset to load.</param>
        /// <param name="group">Group to add the asset to.</param>
        public Task<AssetType> Load<AssetType>(string address, AssetGroup group,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Passes true for swallowing. The flag is sticky per key, so once this overload has
            // loaded a key, the wait methods turn that key's AssetLoadException into a warning in
            // every group, even for later callback-based loads.
            return LoadGroupedAsset<AssetType, AssetGroup>(
                new AssetReference(address), address, group, groupedAssets, true, assetTypeHint
            ).loadAssetTask;
        }

        /// <summary>
        /// Loads the specified asset and adds it to the specified group.
        /// Returns a task that yields the loaded asset once it's done loading.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="reference">AssetReference to the asset to load.</param>
        /// <param name="group">Group to add the asset to.</param>
        public Task<AssetType> Load<AssetType>(AssetReference reference, AssetGroup group,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Reference form of the call above; it passes a null address and turns swallowing on
            // in the same way.
            return LoadGroupedAsset<AssetType, AssetGroup>(
                reference, null, group, groupedAssets, true, assetTypeHint
            ).loadAssetTask;
        }

        // ---------- Instantiate Single ----------
        /// <summary>
        /// Loads the specified asset, instantiates it, and adds it to the specified group.
        /// Returns a task that yields the loaded asset once it's done loading.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="address">Key of the asset to load.</param>
        /// <param name="group">Group to add the asset to.</param>
        public Task<AssetType> Instantiate<AssetType>(
            string address, AssetGroup group, string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Loads as GameObject with swallowing turned on, then returns InstantiateAsset's task
            // directly without awaiting it here.
            return InstantiateAsset<AssetType>(LoadGroupedAsset<GameObject, AssetGroup>(
                new AssetReference(address), address, group, groupedAssets, true, assetTypeHint
            ));
        }

        /// <summary>
        /// Loads the specified asset, instantiates it, and adds it to the specified group.
        /// Returns a task that yields the loaded asset once it's done loading.
        /// <para/>
        /// See the comment at top of class for an explanation of how groups work.
        /// </summary>
        /// <param name="reference">AssetReference to the asset to load.</param>
        /// <param name="group">Group to add the asset to.</param>
        public Task<AssetType> Instantiate<AssetType>(
            AssetReferenceGameObject reference, AssetGroup group, string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Reference form of the call above with a null address; swallowing is turned on for
            // the key.
            return InstantiateAsset<AssetType>(LoadGroupedAsset<GameObject, AssetGroup>(
                reference, null, group, groupedAssets, true, assetTypeHint
            ));
        }

        // ---------- Wait Until Loaded ----------
        /// <summary>
        /// Returns a task that yields the number of assets that started loading for the first time because of this WaitUntilLoaded call.
        /// <para/>
        /// The task only yields once all of the assets in the specified group are done loading.
        /// </summary>
        /// <param name="group">Group to wait for.</param>
        public Task<int> WaitUntilLoaded(AssetGroup group) {
            // Works on the default table. The count covers keys in the group that no earlier wait
            // call has counted. For example, with three assets in a group, the first call yields 3
            // and an immediate second call yields 0.
            return WaitUntilLoaded(group, groupedAssets);
        }

        /// <summary>
        /// Returns a task that yields the number of assets that started loading for the first time because of this WaitUntilAllGroupsLoaded call.
        /// <para/>
        /// The task only yields once all of the assets in every group are done loading.
        /// </summary>
        public virtual Task<int> WaitUntilAllGroupsLoaded() {
            // Virtual, so subclasses can widen what "all groups" means. It shares the counted flag
            // with WaitUntilLoaded, so an asset already counted there adds 0 here.
            return WaitUntilAllGroupsLoaded(groupedAssets);
        }

        // ---------- Unloading ----------
        /// <summary>
        /// Unloads all assets that have been loaded into this group.
        /// <para/>
        /// It might not actually unload all of these assets, since there's a possibility that the asset has been loaded
        /// into multiple different groups or outside of this grouping system all together. See the comment at top of
        /// class for an explanation of how this works.
        /// </summary>
        /// <returns>Number of assets that were actually unloaded.</returns>
        public int Unload(AssetGroup group) {
            // Works on the default table. The returned number counts only base unloads that
            // reported success, so an asset still held by another group or by an ungrouped load
            // adds nothing.
            return Unload(group, groupedAssets);
        }

        // ---------- Sneaky Overrides ----------
        private HashSet<string> ungroupedAssets = new HashSet<string>();
        /// <summary>
        /// One record per key for the default group set. Every record is created with at least one
        /// group, and Unload deletes a record once its group set becomes empty.
        /// </summary>
        private Dictionary<string, GroupedAssetData<AssetGroup>> groupedAssets =
            new Dictionary<string, GroupedAssetData<AssetGroup>>();

        /// <summary>
        /// Handles loads that reach the virtual LoadAsset rather than the grouped path.
        /// ungroupedAssets is a set, not a count, so two ungrouped loads of one key leave a single
        /// entry, and one UnloadAsset clears it.
        /// </summary>
        protected override AssetData<AssetType> LoadAsset<AssetType>(AssetReference reference, string address,
            string assetTypeHint = null
        ) {
            // The cast throws InvalidCastException if RuntimeKey is not a string; the same holds
            // in every method here that reads the key.
            string key = (string) reference.RuntimeKey;
            if (!ungroupedAssets.Contains(key)) ungroupedAssets.Add(key);
            return ActuallyLoadAsset<AssetType>(reference, address, assetTypeHint);
        }

        /// <summary>
        /// Calls the base implementation directly and skips the override above. Without that, every
        /// grouped load would also mark its key as ungrouped, and Unload(group) could never release
        /// it.
        /// </summary>
        protected AssetData<AssetType> ActuallyLoadAsset<AssetType>(AssetReference reference, string address,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            return base.LoadAsset<AssetType>(reference, address, assetTypeHint);
        }

        /// <summary>
        /// Releases only the ungrouped claim. If the key was never loaded ungrouped, it returns
        /// false without calling the base unload, so assets held only by groups are not released
        /// through this path.
        /// </summary>
        protected override bool UnloadAsset(AssetReference reference) {
            string key = (string) reference.RuntimeKey;
            if (ungroupedAssets.Contains(key)) {
                ungroupedAssets.Remove(key);
                // The key is removed before the check so that its own ungrouped entry does not
                // count as a use. For example, if X is loaded ungrouped and also sits in group a,
                // this returns false, and a later Unload(a) does the release.
                if (!IsAssetInUseAnywhere(reference) && ActuallyUnloadAsset(reference)) return true;
            }

            return false;
        }

        /// <summary>
        /// Bypasses the override, so group unloading does not depend on the key being in
        /// ungroupedAssets.
        /// </summary>
        protected bool ActuallyUnloadAsset(AssetReference reference) {
            return base.UnloadAsset(reference);
        }

        /// <summary>
        /// Looks only at ungroupedAssets and the default groupedAssets table; records in other
        /// dictionaries passed to the generic methods are not consulted. A record whose group set
        /// is empty counts as unused, and Unload relies on this because it deletes such records
        /// only after its loop.
        /// </summary>
        protected virtual bool IsAssetInUseAnywhere(AssetReference reference) {
            string key = (string) reference.RuntimeKey;
            return
                ungroupedAssets.Contains(key) ||
                (groupedAssets.ContainsKey(key) && groupedAssets[key].groups.Count > 0);
        }

        // ---------- Implementation ----------
        protected class GroupedAssetData<GroupEnum> {
            /// <summary>
            /// Set by either wait method the first time it includes this key, so each record is
            /// counted at most once. After Unload deletes the record, a reload creates a fresh one
            /// and the key is counted again.
            /// </summary>
            public bool hasBeenCountedAsLoadedBefore = false;

            /// <summary>
            /// Once true it stays true for the life of the record.
            /// </summary>
            public bool shouldSwallowExceptions = false;
            /// <summary>
            /// The reference from the call that created the record; later loads of the same key do
            /// not replace it. Unload passes it to the base unload.
            /// </summary>
            public AssetReference reference = null;
            /// <summary>
            /// Membership uses the group type's default equality; an empty set marks the record for
            /// removal by Unload.
            /// </summary>
            public HashSet<GroupEnum> groups = null;
        }

        /// <summary>
        /// Like Load(), except you specify a specific Dictionary instead of defaulting to `groupedAssets`. The system
        /// supports multiple different sets of groups this way, effectively creating multiple parallel taxonomies that
        /// are completely independent of one another.
        /// </summary>
        /// <param name="reference">Reference to the asset to load.</param>
        /// <param name="address">
        /// Key of the asset to load. This parameter is optional, but it is needed if you want to use the Unload()
        /// methods that take in an address. Passing null (or leaving the parameter blank) will disable those methods'
        /// functionality for this asset.
        /// </param>
        /// <param name="group">Group to add the asset to.</param>
        /// <param name="assets">Dictionary to add the asset to.</param>
        /// <param name="shouldSwallowExceptions">
        /// See the comment in AssetManager.LoadAssets() for an explanation of what this parameter does.
        /// <para/>
        /// The exceptions swallowed by this system are the exceptions that may happen as a result of trying to load an
        /// asset that doesn't exist, maybe at the wrong address or with the wrong type, or is an asset that has a
        /// dependency to an asset that doesn't exist.
        /// </param>
        protected AssetData<AssetType> LoadGroupedAsset<AssetType, GroupEnum>(
            AssetReference reference, string address, GroupEnum group,
            Dictionary<string, GroupedAssetData<GroupEnum>> assets, bool shouldSwallowExceptions,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            // Check if the asset has a record in the `groupedAssets` dictionary. If it doesn't have a record, create one.
            // If it does have a record, update the `shouldSwallowExceptions` property... this is because if one call of
            // this method doesn't enable exception swallowing, the asset may have previously received a call to this method
            // that does enable exception swallowing. Since the true value of that will always override the false value of
            // this call, we need to set `shouldSwallowExceptions` back to true if there were any previous calls to it.
            string key = (string) reference.RuntimeKey;
            // The first load of a key fixes the stored reference. Later calls only add their group
            // and may turn swallowing on.
            if (!assets.ContainsKey(key)) assets.Add(key, new GroupedAssetData<GroupEnum>() {
                shouldSwallowExceptions = shouldSwallowExceptions,
                reference = reference,
                groups = new HashSet<GroupEnum>()
            });
            if (shouldSwallowExceptions) assets[key].shouldSwallowExceptions = true;

            // Add the asset to the group.
            if (!assets[key].groups.Contains(group)) assets[key].groups.Add(group);

            // Run the actual load asset method.
            return ActuallyLoadAsset<AssetType>(reference, address, assetTypeHint);
        }

        /// <summary>
        /// The assets parameter is this method's group table, while this.assets is the base
        /// manager's table of load records. A throw here happens inside an async method, so it
        /// faults the returned task and reaches the caller at its await, not at the call.
        /// </summary>
        protected async Task<int> WaitUntilLoaded<GroupEnum>(
            GroupEnum group, Dictionary<string, GroupedAssetData<GroupEnum>> assets
        ) {
            // Make a list of Tasks that yield when the assets are done loading, and one of Tasks that do the same thing
            // but swallow exceptions.
            int numAssetsLoaded = 0;
            // Tasks whose failure propagates to the caller.
            var tasks = new List<Task>();
            // Tasks for keys with swallowing on; only an AssetLoadException from these is turned
            // into a warning.
            var tasksWithExceptionsSwallowed = new List<Task>();
            // Walks every record in the table, not just the group's, so the cost grows with the
            // total number of loaded keys.
            foreach (string key in assets.Keys) {
                GroupedAssetData<GroupEnum> data = assets[key];
                // Only load assets that are a part of the specified group.
                if (!data.groups.Contains(group)) continue;

                // Check that the asset was properly loaded.
                if (!this.assets.ContainsKey(key)) throw new AssetLoadException(string.Format(
                    "Asset group \"{0}\" contains a reference to an asset with runtime key \"{1}\" that doesn't " +
                    "exist in the AssetManager's list of assets",
                    group, key
                ));

                // Add the asset to our Tasks list.
                AssetData asset = this.assets[key];
                // Swallowing is decided per key, not per group: a key that any overload loaded
                // with swallowing on is tolerated here in every group.
                if (data.shouldSwallowExceptions) tasksWithExceptionsSwallowed.Add(asset.loadProgressTask);
                else tasks.Add(asset.loadProgressTask);
                // Counting happens when the wait is requested, before the loads finish, and
                // includes assets that later fail. Keys a, b, c counted now; a later wait after
                // loading d into the same group yields 1.
                if (!data.hasBeenCountedAsLoadedBefore) {
                    ++numAssetsLoaded;
                    data.hasBeenCountedAsLoadedBefore = true;
                }
            }

            // Wait for all of the assets to load, and yell if any of the ones that don't swallow exceptions happen to
            // fail.
            await Task.WhenAll(tasks);

            // Wait for all of the assets to load, don't yell if any of the ones that swallow exceptions happen to fail.
            try {
                // Reached only if every non-swallowing task succeeded; if the await above throws,
                // these tasks are not awaited here. Exception types other than AssetLoadException
                // still propagate.
                await Task.WhenAll(tasksWithExceptionsSwallowed);
            } catch (AssetLoadException exception) {
                // Awaiting Task.WhenAll rethrows only the first inner exception, so one warning is
                // logged even when several swallowed loads failed.
                Debug.LogWarning(string.Format(
                    "Swallowed exception while waiting for asset group \"{0}\" to load: {1}",
                    group, exception.Message
                ));
            }
            // The count was fixed before any await, so it does not depend on how many loads
            // succeeded.
            return numAssetsLoaded;
        }

        /// <summary>
        /// Same flow as WaitUntilLoaded without the group filter. Every record in the given table
        /// is waited on and can be counted.
        /// </summary>
        protected async Task<int> WaitUntilAllGroupsLoaded<GroupEnum>(
            Dictionary<string, GroupedAssetData<GroupEnum>> assets
        ) {
            // Make a list of Tasks that yield when the assets are done loading, and one of Tasks that do the same thing
            // but swallow exceptions.
            int numAssetsLoaded = 0;
            // Failures here propagate to the caller.
            var tasks = new List<Task>();
            // Failures here become a warning if they are AssetLoadException.
            var tasksWithExceptionsSwallowed = new List<Task>();
            // Each record in the table is checked against the base table; the first key missing
            // there faults the returned task.
            foreach (string key in assets.Keys) {
                GroupedAssetData<GroupEnum> data = assets[key];

                // Check that the asset was properly loaded.
                if (!this.assets.ContainsKey(key)) throw new AssetLoadException(
                    "Asset with runtime key \"" + key + "\" exists in the GroupedAssetManager but doesn't exist in " +
                    "the AssetManager's list of assets"
                );

                // Add the asset to our Tasks list.
                AssetData asset = this.assets[key];
                // The per-key swallow flag decides which list the task joins, whatever group it
                // belongs to.
                if (data.shouldSwallowExceptions) tasksWithExceptionsSwallowed.Add(asset.loadProgressTask);
                else tasks.Add(asset.loadProgressTask);
                // Shares the flag with WaitUntilLoaded, so a key counted there is not counted
                // again here.
                if (!data.hasBeenCountedAsLoadedBefore) {
                    ++numAssetsLoaded;
                    data.hasBeenCountedAsLoadedBefore = true;
                }
            }

            // Wait for all of the assets to load, and yell if any of the ones that don't swallow exceptions happen to
            // fail.
            await Task.WhenAll(tasks);

            // Wait for all of the assets to load, don't yell if any of the ones that swallow exceptions happen to fail.
            try {
                // Reached only when all non-swallowing loads succeeded.
                await Task.WhenAll(tasksWithExceptionsSwallowed);
            } catch (AssetLoadException exception) {
                // Logs only the first swallowed failure's message, because awaiting WhenAll
                // rethrows a single exception.
                Debug.LogWarning(
                    "Swallowed exception while waiting for all asset groups to load: " + exception.Message
                );
            }
            // Counts keys first seen by any wait call, not successful loads.
            return numAssetsLoaded;
        }

        /// <summary>
        /// For a key held by groups a and b, Unload(a) leaves {b}, the asset stays in use, and the
        /// result is 0. Unload(b) then empties the set, queues the record for removal, unloads the
        /// asset and returns 1, unless the key is also ungrouped.
        /// </summary>
        protected int Unload<GroupEnum>(
            GroupEnum group, Dictionary<string, GroupedAssetData<GroupEnum>> assets
        ) {
            // Counts only base unloads that returned true.
            int numAssetsUnloaded = 0;
            // Keys are collected and removed after the loop, because removing entries from a
            // Dictionary while enumerating its Keys throws InvalidOperationException.
            var keysToRemove = new List<string>();
            foreach (string key in assets.Keys) {
                GroupedAssetData<GroupEnum> data = assets[key];
                // Only unload assets that are a part of the specified group.
                if (!data.groups.Contains(group)) continue;
                // Removes the membership even when the asset stays loaded, so calling Unload twice
                // for the same group does nothing the second time.
                data.groups.Remove(group);

                // If there are no more groups that are holding onto this asset...
                if (data.groups.Count == 0) keysToRemove.Add(key);

                // Run the actual unload asset method. Don't do this if the asset is still in use elsewhere.
                if (IsAssetInUseAnywhere(data.reference)) continue;
                // The record is still in the table here even when it is queued for removal, which
                // is why IsAssetInUseAnywhere has to treat an empty group set as unused.
                if (ActuallyUnloadAsset(data.reference)) ++numAssetsUnloaded;
            }

            // Deleting the record also resets its counted and swallow flags for any later reload.
            foreach (string key in keysToRemove) {
                assets.Remove(key);
            }
            // Assets kept loaded because another group or an ungrouped load still holds them are
            // not included in this number.
            return numAssetsUnloaded;
        }
    }
}
