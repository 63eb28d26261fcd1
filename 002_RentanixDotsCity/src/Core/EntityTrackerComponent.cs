/*
 * Plain data holding a linked entity, a tracking flag, and an optional offset.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Core
{
    public struct EntityTrackerComponent : IComponentData
    {
        public Entity LinkedEntity;
        public bool TrackOnlyInView;
        public bool HasOffset;
        public float3 Offset;
    }
}
