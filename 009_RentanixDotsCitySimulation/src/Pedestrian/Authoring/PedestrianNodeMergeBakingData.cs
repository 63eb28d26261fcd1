/*
 * Baking-only link from a pedestrian node to a merge entity, stripped after baking.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    [TemporaryBakingTypeAttribute]
    public struct PedestrianNodeMergeBakingData : IComponentData, IQueryTypeParameter
    {
        public Entity MergeEntity;
    }
}
