using System.Linq;
using DotsCity.Player;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Core.Sound;
using Rentanix.DotsCity.Simulation.Sound;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.Sound
{
    public class SoundTests
    {
        private static Entity SoundEntity(EntityManager manager, int id, float3 position, float volume, params ComponentType[] types)
        {
            var entity = manager.CreateEntity(types.Concat(new ComponentType[] { typeof(SoundComponent), typeof(SoundVolume), typeof(LocalTransform), typeof(LocalToWorld) }).ToArray());
            manager.SetComponentData(entity, new SoundComponent { Id = id });
            manager.SetComponentData(entity, new SoundVolume { Volume = volume, Pitch = 1 });
            manager.SetComponentData(entity, LocalTransform.FromPositionRotation(position, quaternion.identity));
            return entity;
        }

        private static AudioSourceBehaviour Source(CityWorld city, Entity entity) =>
            city.EntityManager.GetComponentObject<AudioSourceBehaviour>(entity);

        [Fact]
        public void SoundEntitiesPlayThroughPooledAudioSources()
        {
            using var city = new CityWorld();
            var service = SoundScene.AddSoundService();
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            city.Frames(1);
            var manager = city.EntityManager;

            var oneShot = SoundEntity(manager, SoundScene.HornSoundId, new float3(5, 0, 0), 1, typeof(OneShot));
            var loop = SoundEntity(manager, SoundScene.EngineSoundId, float3.zero, 0.5f, typeof(LoopSoundData), typeof(SoundEventComponent), typeof(PooledEventTag));
            manager.SetComponentData(loop, new LoopSoundData { Duration = 0.5f });
            manager.SetComponentEnabled<PooledEventTag>(loop, false);
            var delayed = SoundEntity(manager, SoundScene.CrowdSoundId, float3.zero, 1, typeof(SoundDelayData), typeof(SoundCacheVolume));
            manager.SetComponentData(delayed, new SoundDelayData { Duration = 0.3f });
            var target = manager.CreateEntity(typeof(LocalTransform), typeof(LocalToWorld));
            manager.SetComponentData(target, LocalTransform.FromPositionRotation(new float3(1, 2, 3), quaternion.identity));
            var tracking = SoundEntity(manager, SoundScene.EngineSoundId, float3.zero, 1, typeof(TrackSoundComponent), typeof(PooledEventTag));
            manager.SetComponentData(tracking, new TrackSoundComponent { TargetEntity = target });
            manager.SetComponentEnabled<PooledEventTag>(tracking, false);

            city.Frames(3);

            // The one-shot plays where it was asked for and its entity is gone; the loop plays; the delayed sound waits.
            Assert.False(manager.Exists(oneShot));
            var horn = SoundScene.Playing(service).Single(s => s.AudioSource.clip.name == "horn");
            Assert.Equal(new UnityEngine.Vector3(5, 0, 0), horn.Transform.position);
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
            city.Frames(40);
            Assert.False(manager.Exists(loop));
            Assert.False(manager.Exists(tracking));
            Assert.False(horn.gameObject.activeSelf);
            Assert.Equal(new[] { "crowd" }, SoundScene.Playing(service).Select(s => s.AudioSource.clip.name));
        }
    }
}
