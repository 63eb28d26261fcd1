using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UIElements;

/// <summary>
/// A UI Toolkit form: on Awake its UXML (AddressablePath) is loaded into the UIDocument beside it, hidden, and the
/// Init hooks run once. GlobalUIController finds it by its type.
/// </summary>
[RequireComponent(typeof(UIDocument))]
public abstract class Form : MonoBehaviour
{
    protected VisualElement form;

    public virtual string AddressablePath => GetType().Name + ".uxml";

    protected virtual void Awake()
    {
        form = Addressables.LoadAssetAsync<VisualTreeAsset>(AddressablePath).WaitForCompletion().Instantiate();
        GetComponent<UIDocument>().rootVisualElement.Add(form);
        GlobalUIController.Hide(form);
        InitVisualElements();
        InitListeners();
        InitManagers();
        GlobalUIController.RegisterForm(this);
    }

    protected virtual void OnDestroy()
    {
        GlobalUIController.UnregisterForm(this);
    }

    protected abstract void InitVisualElements();

    protected abstract void InitListeners();

    protected abstract void InitManagers();

    public virtual void Show(object dataSource = null, string[] args = null)
    {
        form.dataSource = dataSource;
        GlobalUIController.Show(form);
    }

    public virtual void Hide()
    {
        GlobalUIController.Hide(form);
    }
}
