using System;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Inspector hint: the method gets a button that calls it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ButtonAttribute : Attribute
    {
    }
}
