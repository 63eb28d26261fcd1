using UnityEngine;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Inspector hint: the referenced asset is shown expanded inside the field.
    /// </summary>
    public class ExpandableAttribute : PropertyAttribute
    {
    }
}
