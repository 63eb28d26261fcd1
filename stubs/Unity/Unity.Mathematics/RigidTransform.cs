// Stand-in for Unity.Mathematics (Unity engine): just what this project calls.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public struct RigidTransform
    {
        public quaternion rot;
        public float3 pos;

        public RigidTransform(quaternion rotation, float3 translation)
        {
            rot = rotation;
            pos = translation;
        }
    }
}
