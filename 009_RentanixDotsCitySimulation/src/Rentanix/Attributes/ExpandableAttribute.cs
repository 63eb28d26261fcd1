using UnityEngine;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Inspector hint: a referenced asset is shown expanded in place.
    /// </summary>
    public class ExpandableAttribute : PropertyAttribute
    {
    }
}
