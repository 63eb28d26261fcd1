/*
 * Pedestrian spawn area: a shape type, its size, and the minimum and maximum number of pedestrians
 * to spawn.
 */
using Rentanix.Gameplay.Road;
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct SpawnAreaComponent : IComponentData, IQueryTypeParameter
    {
        public PedestrianAreaShapeType AreaType;
        public float AreaSize;
        public int MinSpawnCount;
        public int MaxSpawnCount;
    }
}
