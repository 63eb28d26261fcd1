/*
 * ECS component holding an agent's steering target position, with an integer flag where exactly 1
 * marks the target as set.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    public struct NavAgentSteeringComponent : IComponentData
    {
        public float3 SteeringTargetValue;
        public int SteeringTarget;
        public bool HasSteeringTarget => SteeringTarget == 1;
    }
}
