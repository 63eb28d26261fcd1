/*
 * Baking-only car model record: the vehicle entity, its model number and a local index.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    [Unity.Entities.TemporaryBakingType]
    public struct CarModelBakingData : IComponentData, IQueryTypeParameter
    {
        public Entity VehicleEntity;
        public int CarModel;
        public int LocalIndex;
    }
}
