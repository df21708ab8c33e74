// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement.AsyncOperations):
// LoadAssetAsync finds the asset through the game's resource builder (RoR2.LegacyResourcesAPI.LoadAddressable)
// and completes on the next frame.
using System;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // The shared state behind a handle: a handle is a struct, so copies look at the same operation.
    internal sealed class AsyncOperation<T>
    {
        public Func<T> load;
        public AsyncOperationStatus status;
        public T result;
        public bool done;
        public Action<AsyncOperationHandle<T>> completed;

        public void Finish()
        {
            if (done) return;
            done = true;
            try { result = load(); } catch (Exception) { result = default; }
            status = result is UnityEngine.Object o ? (o ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed)
                : result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            var c = completed;
            completed = null;
            c?.Invoke(new AsyncOperationHandle<T>(this));
        }
    }

    public struct AsyncOperationHandle<T>
    {
        internal readonly AsyncOperation<T> op;

        internal AsyncOperationHandle(AsyncOperation<T> op) { this.op = op; }

        public AsyncOperationStatus Status => op == null ? AsyncOperationStatus.None : op.status;
        public T Result => op == null ? default : op.result;

        // Subscribing to a finished operation calls back at once, as Unity does.
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add
            {
                if (op == null) return;
                if (op.done) value?.Invoke(this);
                else op.completed += value;
            }
            remove { if (op != null) op.completed -= value; }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            var op = new AsyncOperation<T>();
            string path = key as string ?? key?.ToString();
            op.load = () => RoR2.LegacyResourcesAPI.LoadAddressable<T>(path);
            // Completes at the end of the next frame of the host loop.
            Action tick = null;
            tick = () => { Host.EndOfFrame -= tick; op.Finish(); };
            Host.EndOfFrame += tick;
            return new AsyncOperationHandle<T>(op);
        }
    }
}
