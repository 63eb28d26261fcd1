using Rentanix.Extensions;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// The ground rectangle of a box at position, turned by rotation, of half size extents (x
    /// across, z along).
    /// </summary>
    public struct ObstacleSquare
    {
        public VectorExtensions.Square Square;

        public ObstacleSquare(float3 position, quaternion rotation, Vector3 extents)
        {
            var right = math.mul(rotation, new float3(extents.x, 0, 0));
            var forward = math.mul(rotation, new float3(0, 0, extents.z));
            Square = new VectorExtensions.Square
            {
                A = (position - right - forward).Flat(),
                B = (position + right - forward).Flat(),
                C = (position + right + forward).Flat(),
                D = (position - right + forward).Flat(),
            };
        }
    }
}
