// Stand-in for Unity.Rendering (Entities Graphics): just what this project calls. Nothing is drawn.
using System;

namespace Unity.Rendering
{
    /// <summary>Names the shader property a component feeds per instance.</summary>
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class MaterialPropertyAttribute : Attribute
    {
        public MaterialPropertyAttribute(string materialPropertyName)
        {
            Name = materialPropertyName;
        }

        public string Name { get; }
    }
}
