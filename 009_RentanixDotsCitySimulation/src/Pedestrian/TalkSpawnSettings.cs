/*
 * Blob settings for talking pedestrians: spawn chance, talk time bounds, a switch duration range
 * packed in a float2, and a BlobArray of talking animation states.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct TalkSpawnSettings
    {
        public float TalkingPedestrianSpawnChance;
        public float MaxTalkTime;
        public float MinTalkTime;
        public float2 MinMaxSwitchDuration;
        public BlobArray<AnimationState> TalkingStates;
    }
}
