/*
 * Ties an entity to a local spawner by the spawner's instance id and the entity's index within
 * that spawner.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianLocalSpawnerDataComponent : IComponentData, IQueryTypeParameter
    {
        public int LocalSpawnerInstanceId;
        public int LocalIndex;
    }
}
