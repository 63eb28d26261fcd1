/*
 * Names the entity a sound tracks, through TargetEntity.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound
{
    public struct TrackSoundComponent : IComponentData, IQueryTypeParameter
    {
        public Entity TargetEntity;
    }
}
