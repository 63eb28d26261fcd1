/*
 * Single integer node hash attached to an entity in the pedestrian module.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianSectionData : IComponentData, IQueryTypeParameter
    {
        public int NodeHash;
    }
}
