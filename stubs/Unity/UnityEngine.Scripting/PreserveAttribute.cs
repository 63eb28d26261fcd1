// Stand-in for UnityEngine.Scripting.PreserveAttribute (Unity engine): keeps code from stripping; nothing to do here.
using System;

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public class PreserveAttribute : Attribute
    {
    }
}
