// Stand-in for UnityEngine.UIElements (Unity engine): just what this project calls.
using System;

namespace UnityEngine.UIElements
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class UxmlElementAttribute : Attribute
    {
    }
}
