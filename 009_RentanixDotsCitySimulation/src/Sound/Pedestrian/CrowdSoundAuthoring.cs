/*
 * Bakes a crowd ambience sound entity from inspector values. The entity gets a sound id, a volume
 * that starts at 0, a Play event so it starts at once, and the crowd tuning values copied
 * unchanged into CrowdSoundData.
 */
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Sound.Pedestrian
{
    /// <summary>
    /// The crowd ambience: a sound entity, playing from the start, whose volume CrowdSoundSystem
    /// sets from the pedestrians around the player.
    /// </summary>
    public class CrowdSoundAuthoring : MonoBehaviour
    {
        [SerializeField] private int soundId;
        /// <summary>
        /// The three pedestrian counts are copied as they are; the baker does not check their order
        /// against each other.
        /// </summary>
        [SerializeField] private int innerCrowdSoundCount = 10;
        [SerializeField] private int outerCrowdSoundCount = 30;
        [SerializeField] private int minCrowdSoundCount = 1;
        /// <summary>
        /// Range limits only the inspector field; the baker copies the values without clamping.
        /// </summary>
        [SerializeField, Range(0, 1)] private float outerMaxVolume = 0.5f;
        [SerializeField, Range(0, 1)] private float maxVolume = 1f;
        [SerializeField, Range(0, 1)] private float minVolume = 0.05f;
        [SerializeField] private float innerCellOffset = 5f;
        [SerializeField] private float outerCellOffset = 15f;
        [SerializeField] private float lerpVolumeSpeed = 2f;
        [SerializeField] private float minHeightMuting = 20f;
        [SerializeField] private float maxHeight = 60f;

        public int SoundId { get => soundId; set => soundId = value; }

        private class CrowdSoundAuthoringBaker : Baker<CrowdSoundAuthoring>
        {
            public override void Bake(CrowdSoundAuthoring authoring)
            {
                // Dynamic transform usage keeps the entity's transform at run time.
                var entity = GetEntity(TransformUsageFlags.Dynamic);

                AddComponent(entity, new SoundComponent { Id = authoring.soundId });
                // A volume of 0 keeps the sound silent until something raises it; a pitch of 1
                // leaves the pitch unchanged.
                AddComponent(entity, new SoundVolume { Volume = 0, Pitch = 1 });
                AddComponent(entity, new SoundEventComponent { NewEvent = SoundEventType.Play });
                // Both components are added with default values.
                AddComponent(entity, new SoundCacheVolume());
                AddComponent(entity, new CrowdSoundVolume());
                AddComponent(entity, new CrowdSoundData
                {
                    InnerCrowdSoundCount = authoring.innerCrowdSoundCount,
                    OuterCrowdSoundCount = authoring.outerCrowdSoundCount,
                    MinCrowdSoundCount = authoring.minCrowdSoundCount,
                    OuterMaxVolume = authoring.outerMaxVolume,
                    MaxVolume = authoring.maxVolume,
                    MinVolume = authoring.minVolume,
                    InnerCellOffset = authoring.innerCellOffset,
                    OuterCellOffset = authoring.outerCellOffset,
                    LerpVolumeSpeed = authoring.lerpVolumeSpeed,
                    MinHeightMuting = authoring.minHeightMuting,
                    MaxHeight = authoring.maxHeight,
                });
            }
        }
    }
}
