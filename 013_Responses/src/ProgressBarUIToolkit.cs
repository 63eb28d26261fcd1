using UnityEngine.UIElements;

/// <summary>
/// A progress bar in UXML; Value runs from 0 to 100.
/// </summary>
[UxmlElement]
public partial class ProgressBarUIToolkit : VisualElement
{
    public float Value { get; set; }
}
