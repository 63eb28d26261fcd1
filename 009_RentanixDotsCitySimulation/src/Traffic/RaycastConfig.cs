using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Blob raycast settings: side and cast offsets, maximum and minimum ray lengths plus a squared
    /// maximum, box cast height, Y-axis offset, dot direction, a float2 cast frequency, cell hash
    /// size, a uint filter and a collider type to check. A component references the blob.
    /// </summary>
    public struct RaycastConfig
    {
        public float SideOffset;
        public float MaxRayLength;
        public float MaxRayLengthSQ;
        public float MinRayLength;
        public float BoxCastHeight;
        public float RayYaxisOffset;
        public float DotDirection;
        public float CastOffset;
        public Unity.Mathematics.float2 CastFrequency;
        public float CellHashSize;
        public uint RaycastFilter;
        public TrafficRaycastConfigAuthoring.ParentColliderType CheckColliderType;
    }

    public struct RaycastConfigReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<RaycastConfig> Config;
    }
}
