using System;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UIElements;

namespace NordeDex
{
    /// <summary>
    /// A list item bound to one data object, which is also the binding source of its UXML. The UXML
    /// (AddressablePath) is loaded by address into container, then OnLoadDone runs: on a later frame when loaded
    /// asynchronously, so setup done right after construction is seen there. A click on the item raises OnClick.
    /// </summary>
    public abstract class Element<T> : VisualElement where T : class
    {
        protected VisualElement container;

        protected Element(T dataSource, bool loadAsync)
        {
            this.dataSource = dataSource;
            RegisterCallback<ClickEvent>(_ => OnClick?.Invoke(this.dataSource));
            var handle = Addressables.LoadAssetAsync<VisualTreeAsset>(AddressablePath);
            if (loadAsync)
                handle.Completed += OnLoadDone;
            else
                OnLoadDone(handle);
        }

        public new T dataSource
        {
            get => (T)base.dataSource;
            set => base.dataSource = value;
        }

        public Action<T> OnClick { get; set; }

        public abstract string AddressablePath { get; }

        protected virtual void OnLoadDone(AsyncOperationHandle<VisualTreeAsset> visualTreeAsset)
        {
            container = visualTreeAsset.WaitForCompletion().Instantiate();
            Add(container);
        }
    }
}
