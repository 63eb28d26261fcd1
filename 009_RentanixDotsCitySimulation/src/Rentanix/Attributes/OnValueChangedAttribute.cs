using UnityEngine;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Inspector hint: the named method is called when the field is edited.
    /// </summary>
    public class OnValueChangedAttribute : PropertyAttribute
    {
        public string CallbackName { get; }

        public OnValueChangedAttribute(string callbackName)
        {
            CallbackName = callbackName;
        }
    }
}
