/*
 * Blob settings for scare reactions: a squared distance and a duration for death triggers, plus
 * scream options for whether a sound exists, the entity limit, chance, delay range and sound id.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct ScaryTriggerConfig
    {
        public float DeathTriggerSqDistance;
        public float DeathTriggerDuration;
        public bool HasScreamSound;
        public int ScreamEntityLimit;
        public float ChanceToScream;
        public float MinScreamDelay;
        public float MaxScreamDelay;
        public int ScreamSoundId;
    }
}
