/*
 * Groups collision data, a blob curve of float values with a rotation speed, and the component
 * that references that curve.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    public struct CollisionData
    {
        public Unity.Mathematics.float3 Position;
        public float Impulse;
        public float ActivateTime;
    }

    public struct RotationCurveReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<CurveData> Curve;
    }

    public struct CurveData
    {
        public float RotationSpeed;
        public BlobArray<float> Values;
    }
}
