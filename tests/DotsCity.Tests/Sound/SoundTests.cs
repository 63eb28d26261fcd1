/*
 * Checks that sound entities play through the pooled audio sources of a sound service running in a
 * city world. Each test sets up a CityWorld with a sound service and a bootstrap, then creates or
 * converts entities that carry a SoundComponent id and a volume. It advances a set number of
 * frames and reads the AudioSourceBehaviour the sound systems attach to each entity, checking its
 * clip, whether it is playing, its volume and its position. The frame counts are part of each
 * check, because a delay, a loop duration or a clip end only shows after enough frames have run.
 */
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Car;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Core.Sound;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Sound;
using Rentanix.DotsCity.Simulation.General;
using Rentanix.DotsCity.Simulation.Npc.Authoring;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Sound;
using Rentanix.DotsCity.Simulation.Sound.Pedestrian;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Sound
{
    public class SoundTests
    {
        /// <summary>
        /// Adds SoundComponent, SoundVolume, LocalTransform and LocalToWorld to the caller's extra
        /// types, so every sound entity has this base set. Pitch is fixed at 1 and rotation at
        /// identity, and only the position and volume vary between callers.
        /// </summary>
        private static Entity SoundEntity(EntityManager manager, int id, float3 position, float volume, params ComponentType[] types)
        {
            var entity = manager.CreateEntity(types.Concat(new ComponentType[] { typeof(SoundComponent), typeof(SoundVolume), typeof(LocalTransform), typeof(LocalToWorld) }).ToArray());
            manager.SetComponentData(entity, new SoundComponent { Id = id });
            manager.SetComponentData(entity, new SoundVolume { Volume = volume, Pitch = 1 });
            manager.SetComponentData(entity, LocalTransform.FromPositionRotation(position, quaternion.identity));
            return entity;
        }

        /// <summary>
        /// The entities are created without this component object, so it is only there once the
        /// sound systems have run a frame over the entity.
        /// </summary>
        private static AudioSourceBehaviour Source(CityWorld city, Entity entity) =>
            city.EntityManager.GetComponentObject<AudioSourceBehaviour>(entity);

        [Fact]
        public void SoundEntitiesPlayThroughPooledAudioSources()
        {
            using var city = new CityWorld();
            var service = SoundScene.AddSoundService();
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            // One frame runs first so the bootstrap has started before any sound entity exists.
            city.Frames(1);
            var manager = city.EntityManager;

            var oneShot = SoundEntity(manager, SoundScene.HornSoundId, new float3(5, 0, 0), 1, typeof(OneShot));
            // The loop plays at half volume for 0.5 s with its pooled tag off. The later checks
            // expect the entity destroyed once that duration has passed.
            var loop = SoundEntity(manager, SoundScene.EngineSoundId, float3.zero, 0.5f, typeof(LoopSoundData), typeof(SoundEventComponent), typeof(PooledEventTag));
            manager.SetComponentData(loop, new LoopSoundData { Duration = 0.5f });
            manager.SetComponentEnabled<PooledEventTag>(loop, false);
            // Held back by a 0.3 s delay: it must be silent after 3 frames and playing after 30
            // more.
            var delayed = SoundEntity(manager, SoundScene.CrowdSoundId, float3.zero, 1, typeof(SoundDelayData), typeof(SoundCacheVolume));
            manager.SetComponentData(delayed, new SoundDelayData { Duration = 0.3f });
            // A plain transform entity at (1, 2, 3) that the tracking sound follows; destroying it
            // later must release that sound.
            var target = manager.CreateEntity(typeof(LocalTransform), typeof(LocalToWorld));
            manager.SetComponentData(target, LocalTransform.FromPositionRotation(new float3(1, 2, 3), quaternion.identity));
            var tracking = SoundEntity(manager, SoundScene.EngineSoundId, float3.zero, 1, typeof(TrackSoundComponent), typeof(PooledEventTag));
            manager.SetComponentData(tracking, new TrackSoundComponent { TargetEntity = target });
            manager.SetComponentEnabled<PooledEventTag>(tracking, false);

            // Looks up the playback system's singleton, which needs IncludeSystems because it
            // lives on a system entity, and queues a horn at x = 7 that has no entity of its own.
            manager.CreateEntityQuery(new EntityQueryBuilder(Unity.Collections.Allocator.Temp).WithAll<SoundEventPlaybackSystem.Singleton>().WithOptions(EntityQueryOptions.IncludeSystems)).GetSingleton<SoundEventPlaybackSystem.Singleton>().PlayOneShot(SoundScene.HornSoundId, new float3(7, 0, 0));
            city.Frames(3);

            // The one-shots (an entity and a queued one) play where they were asked for and their entity is gone;
            // the loop plays; the delayed sound waits.
            Assert.False(manager.Exists(oneShot));
            // The x positions are sorted so the comparison with {5, 7} does not depend on which
            // pooled source each horn got.
            var horns = SoundScene.Playing(service).Where(s => s.AudioSource.clip.name == "horn").Select(s => s.Transform.position.x).OrderBy(x => x);
            Assert.Equal(new[] { 5f, 7f }, horns);
            // The horn's source is kept so that, after its clip ends, the test can check that its
            // GameObject was deactivated.
            var horn = SoundScene.Playing(service).First(s => s.AudioSource.clip.name == "horn");
            Assert.True(Source(city, loop).AudioSource.isPlaying);
            Assert.Equal(0.5f, Source(city, loop).AudioSource.volume);
            Assert.False(Source(city, delayed).AudioSource.isPlaying);
            Assert.Equal(new UnityEngine.Vector3(1, 2, 3), Source(city, tracking).Transform.position);

            // A volume written to the entity reaches its source.
            manager.SetComponentData(delayed, new SoundVolume { Volume = 0.25f, Pitch = 1 });
            city.Frames(30);
            Assert.True(Source(city, delayed).AudioSource.isPlaying);
            Assert.Equal(0.25f, Source(city, delayed).AudioSource.volume);

            // After its duration the loop goes back to the pool with its entity, the horn after its clip ends,
            // and a tracking sound whose target is gone goes too.
            manager.DestroyEntity(target);
            // By now the loop's 0.5 s has passed, the target is gone and the horn clip has ended.
            city.Frames(40);
            Assert.False(manager.Exists(loop));
            Assert.False(manager.Exists(tracking));
            Assert.False(horn.gameObject.activeSelf);
            // Only the crowd clip is left playing, which shows that the loop's and the tracking
            // sound's engine sources went back to the pool as well.
            Assert.Equal(new[] { "crowd" }, SoundScene.Playing(service).Select(s => s.AudioSource.clip.name));
        }

        [Fact]
        public void CrowdAmbienceVolumeFollowsThePedestriansAroundThePlayer()
        {
            using var city = new CityWorld();
            var service = SoundScene.AddSoundService();
            // The sub scene holds the sound settings, and at least 30 pedestrians are asked for so
            // there is a crowd around the player.
            CityWorld.Add<SubScene>("EntitySubScene", subScene => SoundScene.BuildSubScene(subScene.Content));
            CityWorld.Add<PedestrianInitializer>("Pedestrians", p => p.MinPedestrianCount = 30);
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            RoadScene.Build().generator.CreateRoads(RoadGenerationTests.City());
            var manager = city.EntityManager;
            var player = SoundScene.AddPlayer();
            player.transform.position = new Vector3(10, 0, 10);
            // The player stands near the crossing of the generated roads, and 300 frames give
            // pedestrians time to spawn and the crowd volume time to rise.
            city.Frames(300);

            var crowd = manager.CreateEntityQuery(typeof(CrowdSoundVolume)).GetSingletonEntity();
            var near = manager.GetComponentData<CrowdSoundVolume>(crowd).CurrentVolume;
            Assert.True(near > 0.05f);
            // The source gets the volume the entity had at the start of the frame.
            Assert.Equal(near, Source(city, crowd).AudioSource.volume, 0.02f);

            // Moving the player 1000 m away leaves no pedestrians around it, so the target volume
            // must drop to 0.
            player.transform.position = new Vector3(1000, 0, 1000);
            city.Frames(300);

            Assert.Equal(0f, manager.GetComponentData<CrowdSoundVolume>(crowd).TargetVolume);
            // The current volume only has to fall below a tenth of the near value, not reach zero,
            // within the 300 frames.
            Assert.True(Source(city, crowd).AudioSource.volume < near / 10);
        }

        [Fact]
        public void CarEngineSoundsTurnOnNearTheCullPointAndOffAwayFromIt()
        {
            // A car city with two cars whose settings object also gets the sound sub scene and a
            // cull point authoring alongside it.
            using var city = new CarEntityTests.CarCity(2, settings =>
            {
                SoundScene.BuildSubScene(settings.transform.parent);
                new GameObject("Cull Point").AddComponent<CullPointAuthoring>().transform.SetParent(settings.transform.parent, false);
            });
            var service = SoundScene.AddSoundService();
            // Waits until both cars have been converted before any engine sound is checked.
            city.FramesUntil(() => city.Cars.Length == 2);
            var manager = city.EntityManager;
            var cullPoint = manager.CreateEntityQuery(typeof(CullPointTag)).GetSingletonEntity();
            var car = city.Cars[0];

            // The converted car's engine comes on within the car sound distance (60 m) of the cull point.
            manager.SetComponentData(cullPoint, LocalTransform.FromPositionRotation(city.Get<LocalTransform>(car).Position, quaternion.identity));
            city.City.Frames(3);

            Assert.True(manager.IsComponentEnabled<HasSoundTag>(car));
            // CarSoundData links the car to its engine sound entity, which the check on the cull
            // point's distance creates.
            var engine = city.Get<CarSoundData>(car).SoundEntity;
            // The source is kept now because the engine entity is destroyed later, and its
            // GameObject must still be checked after that.
            var source = Source(city.City, engine);
            Assert.Equal("engine", source.AudioSource.clip.name);
            Assert.True(source.AudioSource.isPlaying);
            // The engine source follows the car, so it sits within 1 m of the car's position.
            Assert.True(Vector3.Distance(source.Transform.position, city.Get<LocalTransform>(car).Position) < 1f);

            // The cull point moves 1000 m away, far outside the car sound distance, and two frames
            // are enough to turn the sound off.
            manager.SetComponentData(cullPoint, LocalTransform.FromPositionRotation(new float3(1000, 0, 0), quaternion.identity));
            city.City.Frames(2);

            Assert.False(manager.IsComponentEnabled<HasSoundTag>(car));
            // Turning the sound off clears the link, destroys the engine entity and deactivates
            // its pooled source.
            Assert.Equal(Entity.Null, city.Get<CarSoundData>(car).SoundEntity);
            Assert.False(manager.Exists(engine));
            Assert.False(source.gameObject.activeSelf);
        }
    }
}
