/*
 * Runs on the main thread each frame while a CarSharedDataConfigReference singleton exists. It
 * finds sound-enabled cars whose CarSoundData has no sound entity, builds one for each and stores
 * it back, so a car gets its loop only once. The new sound entity copies the car's transform at
 * creation and names the car in TrackSoundComponent. It starts with a Play event and has
 * PooledEventTag present but switched off.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Sound;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Car.Sound
{
    /// <summary>
    /// Gives a car whose sound is on (HasSoundTag) and that has no sound entity its engine loop: a
    /// sound entity with its model's EngineLoop sound that plays at the car and is pooled when the
    /// car's sound is turned off.
    /// </summary>
    [UpdateInGroup(typeof(MainThreadInitGroup))]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial class CarEngineSoundSystem : SystemBase
    {
        /// <summary>
        /// Reused list of cars found by the query; it is filled and cleared within one update.
        /// </summary>
        private readonly List<Entity> cars = new List<Entity>();

        protected override void OnCreate()
        {
            RequireForUpdate<CarSharedDataConfigReference>();
        }

        protected override void OnUpdate()
        {
            ref var config = ref SystemAPI.GetSingleton<CarSharedDataConfigReference>().Config.Value;

            foreach (var (carSoundData, entity) in SystemAPI.Query<CarSoundData>().WithAll<HasSoundTag>().WithEntityAccess())
            {
                if (carSoundData.SoundEntity == Entity.Null)
                {
                    cars.Add(entity);
                }
            }

            // Entities are created in a second pass because creating them inside the
            // SystemAPI.Query loop would be a structural change during iteration.
            foreach (var car in cars)
            {
                // A car without CarModelComponent uses model 0, the first CarDatas entry.
                var model = EntityManager.HasComponent<CarModelComponent>(car) ? EntityManager.GetComponentData<CarModelComponent>(car).Value : 0;
                var sound = EntityManager.CreateEntity(typeof(SoundComponent), typeof(SoundVolume), typeof(SoundEventComponent), typeof(LocalTransform), typeof(LocalToWorld), typeof(TrackSoundComponent), typeof(PooledEventTag));
                // The sound id follows this chain: model, then its CarDatas entry, then that
                // entry's SoundConfigIndex, then the chosen config's Sounds indexed by the
                // EngineLoop value.
                EntityManager.SetComponentData(sound, new SoundComponent { Id = config.SoundConfigs[config.CarDatas[model].SoundConfigIndex].Sounds[(int)CarSoundType.EngineLoop].SoundId });
                EntityManager.SetComponentData(sound, new SoundVolume { Volume = 1, Pitch = 1 });
                EntityManager.SetComponentData(sound, new SoundEventComponent { NewEvent = SoundEventType.Play });
                EntityManager.SetComponentData(sound, EntityManager.GetComponentData<LocalTransform>(car));
                EntityManager.SetComponentData(sound, new TrackSoundComponent { TargetEntity = car });
                EntityManager.SetComponentEnabled<PooledEventTag>(sound, false);
                EntityManager.SetComponentData(car, new CarSoundData { SoundEntity = sound });
            }

            cars.Clear();
        }
    }
}
