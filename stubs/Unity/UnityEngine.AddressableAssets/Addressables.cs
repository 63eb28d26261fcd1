// Stand-in for UnityEngine.AddressableAssets (Addressables package): assets are the resources embedded in the
// program's assemblies, each under its address.
using System;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UIElements;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (typeof(TObject) != typeof(VisualTreeAsset))
                throw new NotSupportedException("Only UXML assets are addressable here: " + typeof(TObject));
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                    continue;
                using var stream = assembly.GetManifestResourceStream(key.ToString());
                if (stream != null)
                    return new AsyncOperationHandle<TObject>((TObject)(object)VisualTreeAsset.FromUxml(new StreamReader(stream).ReadToEnd()));
            }
            // An unknown key throws here at once; the Addressables package instead returns a
            // failed handle that holds an InvalidKeyException.
            throw new ArgumentException("InvalidKeyException: no asset with the address " + key);
        }
    }
}
