/*
 * Two field attributes: one is a Unity PropertyAttribute that stores a property name given at
 * construction, and HideInViewAttribute is a marker with no data.
 */
using System;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    [AttributeUsage(AttributeTargets.Field)]
    public class GeneralOptionAttribute : PropertyAttribute
    {
        public string PropName { get; private set; }

        public GeneralOptionAttribute(string propName)
        {
            PropName = propName;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HideInViewAttribute : Attribute { }
}
