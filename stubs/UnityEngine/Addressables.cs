// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets): assets looked up by key in a table
// that the game fills; an unknown key fails the way a missing asset does.
using System;
using System.Collections.Generic;

namespace UnityEngine.AddressableAssets
{
    public class AssetReferenceT<T> where T : Object
    {
        private readonly string key;

        public AssetReferenceT(string key)
        {
            this.key = key;
        }

        public object RuntimeKey
        {
            get { return key; }
        }

        public bool RuntimeKeyIsValid()
        {
            return !string.IsNullOrEmpty(key);
        }
    }

    public struct AsyncOperationHandle<T>
    {
        internal object key;

        public T WaitForCompletion()
        {
            Object asset;
            if (key == null || !Addressables.assets.TryGetValue(key, out asset))
            {
                throw new InvalidOperationException("Invalid key: " + key);
            }
            return (T)(object)asset;
        }
    }

    public static class Addressables
    {
        /// <summary>Stand-in only: the asset table the game fills.</summary>
        public static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            AsyncOperationHandle<T> handle = new AsyncOperationHandle<T>();
            handle.key = key;
            return handle;
        }
    }
}
