/*
 * Loads addressable assets by runtime key and keeps one load record per key in the assets table, so
 * that a key asked for many times is loaded once. Ungrouped callers use LoadAssets and
 * Unload(address); both go through the virtual LoadAsset and UnloadAsset, which
 * GroupedAssetManager overrides to track its groups.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Galnefen.AssetManagement {
    /// <summary>
    /// Loads and unloads addressable assets, one load per runtime key however many callers ask for it.
    /// </summary>
    public class AssetManager {
        // ---------- Loading ----------
        /// <summary>
        /// Loads all of the assets with the specified addresses, outside of any group.
        /// Returns a task that yields an array of the loaded assets, in address order, once they're done loading.
        /// </summary>
        /// <param name="addresses">Keys of the assets to load.</param>
        /// <param name="shouldSwallowExceptions">
        /// If true, an asset that fails to load (nothing at its key, or another type) logs its AssetLoadException with
        /// Debug.LogWarning and leaves null in its slot of the array, so the task doesn't fault. If false, the task
        /// faults with that AssetLoadException.
        /// </param>
        /// <param name="assetTypeHint">Type name put into the message of a failed load.</param>
        public Task<AssetType[]> LoadAssets<AssetType>(IEnumerable<string> addresses, bool shouldSwallowExceptions,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            return Task.WhenAll(addresses.Select((address) => {
                return AwaitAsset(
                    LoadAsset<AssetType>(new AssetReference(address), address, assetTypeHint).loadAssetTask,
                    shouldSwallowExceptions
                );
            }));
        }

        private async Task<AssetType> AwaitAsset<AssetType>(Task<AssetType> task, bool shouldSwallowExceptions)
            where AssetType : UnityEngine.Object {
            try {
                return await task;
            } catch (AssetLoadException exception) when (shouldSwallowExceptions) {
                Debug.LogWarning("Swallowed exception while loading assets: " + exception.Message);
                return null;
            }
        }

        // ---------- Unloading ----------
        /// <summary>
        /// Unloads the asset that was loaded with the specified address.
        /// <para/>
        /// Assets loaded only with a null address (for example through an AssetReference) can't be found this way.
        /// </summary>
        /// <returns>Whether the asset was unloaded.</returns>
        public bool Unload(string address) {
            if (address == null) return false;
            foreach (AssetData data in assets.Values) {
                if (data.address == address) return UnloadAsset(data.reference);
            }
            return false;
        }

        // ---------- Implementation ----------
        protected class AssetData {
            /// <summary>
            /// The reference from the call that created the record, and the first address it was loaded with.
            /// </summary>
            public AssetReference reference = null;
            public string address = null;
            public AsyncOperationHandle handle;
            /// <summary>
            /// Completes when the load is done, or faults with its AssetLoadException.
            /// </summary>
            public Task loadProgressTask = null;
        }

        protected class AssetData<AssetType> : AssetData {
            /// <summary>
            /// Yields the loaded asset, or faults with an AssetLoadException.
            /// </summary>
            public Task<AssetType> loadAssetTask = null;
        }

        /// <summary>
        /// Load records keyed by the string form of the reference's RuntimeKey.
        /// </summary>
        protected Dictionary<string, AssetData> assets = new Dictionary<string, AssetData>();

        /// <summary>
        /// Starts loading the asset, or returns the record of the load that is already there for its key. The record is
        /// in the assets table when this returns.
        /// </summary>
        protected virtual AssetData<AssetType> LoadAsset<AssetType>(AssetReference reference, string address,
            string assetTypeHint = null
        ) where AssetType : UnityEngine.Object {
            string key = (string) reference.RuntimeKey;
            if (assets.ContainsKey(key)) {
                // A record made with a null address takes a later load's address, so Unload(address) can reach it.
                if (assets[key].address == null) assets[key].address = address;
                return (AssetData<AssetType>) assets[key];
            }

            AsyncOperationHandle<AssetType> handle = Addressables.LoadAssetAsync<AssetType>(reference.RuntimeKey);
            var data = new AssetData<AssetType>() {
                reference = reference,
                address = address,
                handle = handle,
                loadAssetTask = CheckLoadedAsset(handle.Task, key, address, assetTypeHint)
            };
            data.loadProgressTask = data.loadAssetTask;
            assets.Add(key, data);
            return data;
        }

        /// <summary>
        /// Turns a load that yields nothing (missing key, wrong type) into an AssetLoadException.
        /// </summary>
        private async Task<AssetType> CheckLoadedAsset<AssetType>(
            Task<AssetType> task, string key, string address, string assetTypeHint
        ) where AssetType : UnityEngine.Object {
            AssetType asset = await task;
            if (asset == null) throw new AssetLoadException(string.Format(
                "Failed to load asset with runtime key \"{0}\", address \"{1}\" and type hint \"{2}\"",
                key, address, assetTypeHint
            ));
            return asset;
        }

        /// <summary>
        /// Releases the asset's handle and removes its record.
        /// </summary>
        /// <returns>False if the asset has no record.</returns>
        protected virtual bool UnloadAsset(AssetReference reference) {
            string key = (string) reference.RuntimeKey;
            if (!assets.ContainsKey(key)) return false;
            Addressables.Release(assets[key].handle);
            assets.Remove(key);
            return true;
        }

        /// <summary>
        /// Waits for the prefab to load and instantiates it. Yields the new GameObject when AssetType is GameObject,
        /// otherwise its component of type AssetType.
        /// </summary>
        protected async Task<AssetType> InstantiateAsset<AssetType>(AssetData<GameObject> data)
            where AssetType : UnityEngine.Object {
            GameObject instance = UnityEngine.Object.Instantiate(await data.loadAssetTask);
            return instance as AssetType ?? instance.GetComponent<AssetType>();
        }
    }
}
