/*
 * Stand-in for the Unity engine's Addressables package: loads come at once from a catalog that the
 * host fills, in place of the one Unity's build makes. It is not the real engine.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets {
    public class AssetReference {
        public AssetReference(string key) {
            RuntimeKey = key;
        }

        public object RuntimeKey { get; }
    }

    public class AssetReferenceGameObject : AssetReference {
        public AssetReferenceGameObject(string key) : base(key) {}
    }

    public static class Addressables {
        private static Dictionary<string, Object> catalog = new Dictionary<string, Object>();
        private static Dictionary<string, int> liveHandles = new Dictionary<string, int>();

        /// <summary>
        /// Host side: puts an asset into the catalog under the specified key.
        /// </summary>
        public static void AddToCatalog(string key, Object asset) {
            catalog[key] = asset;
        }

        /// <summary>
        /// Host side: the number of handles for the key that were loaded and not yet released.
        /// </summary>
        public static int LiveHandleCount(string key) {
            return liveHandles.TryGetValue(key, out int count) ? count : 0;
        }

        /// <summary>
        /// Completes at once, with the default value when nothing of type TObject is at the key.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) {
            string catalogKey = (string) key;
            liveHandles[catalogKey] = LiveHandleCount(catalogKey) + 1;
            TObject asset = catalog.TryGetValue(catalogKey, out Object found) && found is TObject typed ? typed : default;
            return new AsyncOperationHandle<TObject>() { key = catalogKey, Task = Task.FromResult(asset) };
        }

        public static void Release(AsyncOperationHandle handle) {
            liveHandles[handle.key] = LiveHandleCount(handle.key) - 1;
        }
    }
}
