/*
 * Baking-only record for a pedestrian sub node. It holds source and target entities and two flags,
 * Last and Oneway, which are read during conversion.
 */
using Rentanix.DotsCity.Hybrid.Authoring;
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;
using TemporaryBakingTypeAttribute = Unity.Entities.TemporaryBakingTypeAttribute;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    [TemporaryBakingType]
    public struct PedestrianSubNodeBakingData : IComponentData, IQueryTypeParameter
    {
        public Entity SourceEntity;
        public Entity TargetEntity;
        public bool Last;
        public bool Oneway;
    }
}
