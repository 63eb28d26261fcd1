/*
 * ECS component storing a single float timestamp, InitTime, for hybrid GPU skins.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct HybridGPUSkinData : IComponentData, IQueryTypeParameter
    {
        public float InitTime;
    }
}
