/*
 * Buffer listing pedestrian prefab entities. No capacity attribute is set, so it uses the default
 * inline capacity.
 */
using Unity.Entities;
using IBufferElementData = Unity.Entities.IBufferElementData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianEntityPrefabContainer : IBufferElementData
    {
        public Entity PrefabEntity;
    }
}
