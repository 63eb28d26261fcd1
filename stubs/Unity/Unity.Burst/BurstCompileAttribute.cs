// Stand-in for Unity.Burst (Unity engine): just what this project calls. There is no Burst compiler here; code runs as managed C#.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
    public sealed class BurstCompileAttribute : Attribute
    {
        public bool DisableSafetyChecks { get; set; }
    }
}
