/*
 * Stand-in for the Unity engine's Addressables package: a plain replacement for the operation
 * handles that src/ keeps. It is not the real engine.
 */
using System.Threading.Tasks;

namespace UnityEngine.ResourceManagement.AsyncOperations {
    public struct AsyncOperationHandle<TObject> {
        internal string key;

        public Task<TObject> Task { get; internal set; }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) {
            return new AsyncOperationHandle() { key = handle.key };
        }
    }

    public struct AsyncOperationHandle {
        internal string key;
    }
}
