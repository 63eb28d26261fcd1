using System.Collections.Generic;
using Rentanix.DotsCity.Simulation;
using Rentanix.DotsCity.Simulation.Car.Sound;
using Rentanix.DotsCity.Simulation.Sound;
using Rentanix.DotsCity.Simulation.Sound.Pedestrian;
using Rentanix.Extensions;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Core.Sound
{
    /// <summary>
    /// The scene's sound service: plays the sounds of its list by id through a pool of audio sources,
    /// and starts the systems that bind sound entities to them, the crowd ambience and the car sounds.
    /// </summary>
    public class BuiltInSoundService : InitializerBase
    {
        [SerializeField] private AudioSourceBehaviour sourcePrefab;
        [SerializeField] private List<SoundData> sounds = new List<SoundData>();
        [SerializeField, Range(0, 1000)] private int poolSize = 16;

        private readonly Dictionary<int, SoundData> soundsById = new Dictionary<int, SoundData>();
        private ObjectPool pool;

        public AudioSourceBehaviour SourcePrefab { get => sourcePrefab; set => sourcePrefab = value; }

        public List<SoundData> Sounds => sounds;

        public override void Initialize()
        {
            foreach (var sound in sounds)
            {
                soundsById[sound.Id] = sound;
            }

            pool = PoolManager.Instance.PoolForObject(sourcePrefab.gameObject);
            pool.Parent = transform;
            pool.preInstantiateCount = poolSize;

            var world = World.DefaultGameObjectInjectionWorld;
            world.GetExistingSystemManaged<UnitySoundInitSystem>().Initialize(this);
            DefaultWorldUtils.CreateAndAddSystemManaged<UnitySoundEntityVolumeSystem, MainThreadInitGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<UnitySoundSyncPositionSystem, MainThreadInitGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<UnitySoundTrackTargetEntitySystem, MonoSyncGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<UnitySoundDelaySystem, StructuralSystemGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<UnitySoundEventPlaybackSystem, MainThreadEventPlaybackGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<UnitySoundPoolSystem, MainThreadEventPlaybackGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<CrowdSoundSystem, BeginSimulationGroup>();

            // Car sounds switch by distance to the cull point when the sub-scene holds the car sound config.
            if (world.EntityManager.CreateEntityQuery(typeof(CarSoundCommonConfigReference)).CalculateEntityCount() > 0)
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<CarEnableByDistanceSoundSystem, PreEarlyJobGroup>();
            }
            else
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<CarEnableSoundSystem, PreEarlyJobGroup>();
            }

            DefaultWorldUtils.CreateAndAddSystemManaged<CarEngineSoundSystem, MainThreadInitGroup>();
        }

        public void PlayOneShot(int soundId, float3 position)
        {
            var source = GetSound(soundId, true);

            if (source != null)
            {
                source.Transform.position = position;
                source.Play();
            }
        }

        /// <summary>
        /// A source from the pool holding the sound's clip, or null for an unknown id. With auto
        /// release the source goes back to the pool once it has played to the end.
        /// </summary>
        public AudioSourceBehaviour GetSound(int soundId, bool autoRelease)
        {
            if (!soundsById.TryGetValue(soundId, out var soundData))
            {
                return null;
            }

            var source = pool.Pop(transform).GetComponent<AudioSourceBehaviour>();
            source.Initialize(soundData, autoRelease);
            return source;
        }
    }
}
