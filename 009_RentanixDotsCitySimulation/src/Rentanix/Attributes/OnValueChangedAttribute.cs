using UnityEngine;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Inspector hint: the named method is called when the field is changed in the inspector.
    /// </summary>
    public class OnValueChangedAttribute : PropertyAttribute
    {
        public string MethodName { get; }

        public OnValueChangedAttribute(string methodName)
        {
            MethodName = methodName;
        }
    }
}
