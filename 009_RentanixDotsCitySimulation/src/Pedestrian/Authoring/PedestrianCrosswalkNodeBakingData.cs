/*
 * Carries a native array of integer path indices for a crosswalk node during baking.
 * TemporaryBakingType strips the component from the final world.
 */
using Unity.Collections;
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;
using TemporaryBakingTypeAttribute = Unity.Entities.TemporaryBakingTypeAttribute;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    [TemporaryBakingType]
    public struct PedestrianCrosswalkNodeBakingData : IComponentData, IQueryTypeParameter
    {
        public NativeArray<int> Paths;
    }
}
