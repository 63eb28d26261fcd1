// Stand-in for Unity.Properties (Unity engine): marks a member for data binding; bindings read it by reflection.
using System;

namespace Unity.Properties
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class CreatePropertyAttribute : Attribute
    {
    }
}
