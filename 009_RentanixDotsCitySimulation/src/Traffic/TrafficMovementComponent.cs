/*
 * Motion state of one car; TrafficSpawnerSystem sets it back to all zeros each time a car is
 * spawned or reused.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// CurrentMovementDirection is 1 moving forward, -1 backward, 0 standing; SteeringAngle in radians.
    /// </summary>
    public struct TrafficMovementComponent : IComponentData
    {
        /// <summary>
        /// Zero after every spawn, so a car starts standing.
        /// </summary>
        public float CurrentMovementDirection;
        public float SteeringAngle;
        public quaternion CurrentCalculatedRotation;
        public float3 LinearVelocity;
        public float3 AngularVelocity;
        public float TargetSpeed;
        public float3 TargetDirection;
        public float DesiredSteeringAngle;
    }
}
