using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The UI's scene object and its helpers: showing and hiding elements, the selected look of tab buttons, and the
/// forms of the scene by their type.
/// </summary>
public class GlobalUIController : MonoBehaviour
{
    private static readonly Dictionary<Type, Form> forms = new Dictionary<Type, Form>();

    public static GlobalUIController Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public static void Show(VisualElement element) => SetVisible(element, true);

    public static void Hide(VisualElement element) => SetVisible(element, false);

    public static void SetVisible(VisualElement element, bool visible)
    {
        element.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public static void Select(VisualElement element) => element.AddToClassList("selected");

    public static void Deselect(VisualElement element) => element.RemoveFromClassList("selected");

    public static void RegisterForm(Form form) => forms[form.GetType()] = form;

    public static void UnregisterForm(Form form)
    {
        if (forms.TryGetValue(form.GetType(), out var registered) && registered == form)
            forms.Remove(form.GetType());
    }

    public static void ShowForm(Type formType) => forms[formType].Show();

    public static object GetForm(Type formType) => forms.TryGetValue(formType, out var form) ? form : null;

    /// <summary>
    /// Turns the spinner one round a second while it is shown.
    /// </summary>
    public IEnumerator RotateSpinner(VisualElement spinner)
    {
        float angle = 0f;
        while (spinner.style.display.value != DisplayStyle.None)
        {
            angle = (angle + 360f * Time.unscaledDeltaTime) % 360f;
            spinner.style.rotate = new Rotate(new Angle(angle));
            yield return null;
        }
    }
}
