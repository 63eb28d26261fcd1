/*
 * Movement tuning per entity: walking and running values, rotation speed, and the current movement
 * speed cached together with a squared copy.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianMovementSettings : IComponentData, IQueryTypeParameter
    {
        public float WalkingValue;
        public float RunningValue;
        public float RotationSpeed;
        public float CurrentMovementSpeed;
        public float CurrentMovementSpeedSQ;
    }
}
