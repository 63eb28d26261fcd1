/*
 * Event component that carries the world position where an NPC died.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct NpcDeathEventData : IComponentData, IQueryTypeParameter
    {
        public float3 Position;
    }
}
