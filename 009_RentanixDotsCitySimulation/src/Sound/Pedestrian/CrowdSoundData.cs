/*
 * Crowd sound tuning: inner, outer and minimum sound counts; outer, maximum and minimum volumes;
 * inner and outer cell offsets; a volume lerp speed; and height limits for muting.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound.Pedestrian
{
    public struct CrowdSoundData : IComponentData, IQueryTypeParameter
    {
        public int InnerCrowdSoundCount;
        public int OuterCrowdSoundCount;
        public int MinCrowdSoundCount;

        public float OuterMaxVolume;
        public float MaxVolume;
        public float MinVolume;

        public float InnerCellOffset;
        public float OuterCellOffset;
        public float LerpVolumeSpeed;

        public float MinHeightMuting;
        public float MaxHeight;
    }
}
