/*
 * Stores one linked entity for a node, named as the traffic node it is tied to.
 */
using Rentanix.Gameplay.Road;
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct NodeLinkedTrafficNodeComponent : IComponentData, IQueryTypeParameter
    {
        public Entity LinkedEntity;
    }
}
