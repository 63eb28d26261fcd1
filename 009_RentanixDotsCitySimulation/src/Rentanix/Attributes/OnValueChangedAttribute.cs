using System;
using UnityEngine;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Inspector hint: the named method runs when the field is edited in the inspector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
    public class OnValueChangedAttribute : PropertyAttribute
    {
        public string MethodName { get; }

        public OnValueChangedAttribute(string methodName)
        {
            MethodName = methodName;
        }
    }
}
