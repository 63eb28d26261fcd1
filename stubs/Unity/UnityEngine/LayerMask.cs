// Stand-in for UnityEngine.LayerMask (Unity engine): just what this project calls.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        public int value { get; set; }

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }
}
