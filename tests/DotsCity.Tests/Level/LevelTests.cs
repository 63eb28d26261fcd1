/*
 * Builds the player's level scene in a CityWorld and checks physics culling, prop damage and
 * reset, and streaming of level sections around the cull point. City assembles a camera, a
 * sub-scene filled by both the player and the level builders with CullPhysics set as asked, a
 * level sub-scene, and the initializer and bootstrap objects. The tests step frames and inspect
 * entities. All finds entities of a component, prefabs included, and MoveCullPoint moves the
 * single cull point, which culling and streaming react to over the following frames.
 */
using System.Linq;
using DotsCity.Player;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Config;
using Rentanix.DotsCity.Simulation.Initialization;
using Rentanix.DotsCity.Simulation.Level.Props;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Rendering;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Level
{
    public class LevelTests
    {
        /// <summary>The Player's level scene: the city's sub-scene with its level objects, physics culling as asked, and the level sub-scene.</summary>
        private static CityWorld City(bool cullPhysics)
        {
            var city = new CityWorld();
            CityWorld.Add<Camera>("Main Camera", camera =>
            {
                camera.gameObject.tag = "MainCamera";
                camera.transform.position = new Vector3(0, 30, -40);
                camera.transform.rotation = Quaternion.Euler(35, 0, 0);
            });
            CityWorld.Add<SubScene>("EntitySubScene", subScene =>
            {
                CityPlayer.BuildSubScene(subScene.Content);
                LevelScene.BuildSubScene(subScene.Content);
                // Takes the first CommonGeneralSettingsAuthoring among the built children,
                // inactive ones included, and sets CullPhysics on it before baking.
                subScene.Content.GetComponentsInChildren<CommonGeneralSettingsAuthoring>(true)[0].CullPhysics = cullPhysics;
            });
            LevelScene.AddLevelSubScene();
            CityWorld.Add<LevelInitializer>("Level Initializer");
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            return city;
        }

        private static Entity[] All<T>(CityWorld city) =>
            city.EntityManager.CreateEntityQuery(new EntityQueryBuilder(Allocator.Temp).WithAll<T>().WithOptions(EntityQueryOptions.IncludePrefab)).ToEntityArray(Allocator.Temp).ToArray();

        /// <summary>
        /// Throws unless exactly one entity has CullPointTag.
        /// </summary>
        internal static void MoveCullPoint(CityWorld city, float3 position) =>
            city.EntityManager.SetComponentData(All<CullPointTag>(city).Single(), LocalTransform.FromPositionRotation(position, quaternion.identity));

        [Fact]
        public void CulledPhysicsBodiesAreParkedAtBakeAndVfxIsPooled()
        {
            using var city = City(true);
            var manager = city.EntityManager;

            var light = All<LightPropTag>(city).Single();
            // Before any frame runs, the baked light is in physics world index 10 rather than the
            // default index 0.
            Assert.Equal(10u, manager.GetSharedComponent<PhysicsWorldIndex>(light).Value);

            var vfx = All<PoolableTag>(city).Single();
            // The single poolable VFX starts with PooledEventTag disabled and belongs to the Main
            // entity world type.
            Assert.False(manager.IsComponentEnabled<PooledEventTag>(vfx));
            Assert.Equal(EntityWorldType.Main, manager.GetSharedComponent<WorldEntitySharedType>(vfx).EntityWorldType);
        }

        [Fact]
        public void LightPropBackInPhysicsGoesDarkWhenHitAndIsResetWhenCulled()
        {
            using var city = City(true);
            var manager = city.EntityManager;
            var light = All<LightPropTag>(city).Single();
            var frame = manager.GetBuffer<LightFrameEntityHolderElement>(light)[0].FrameEntity;
            var green = manager.GetComponentData<LightFrameData>(frame).GreenEntity;

            city.Frames(3);
            // Three frames with the cull point at its start bring the light back into world index
            // 0.
            Assert.Equal(0u, manager.GetSharedComponent<PhysicsWorldIndex>(light).Value);

            // The green lamp is shown first so that the damage step can be seen hiding it.
            manager.SetComponentEnabled<MaterialMeshInfo>(green, true);
            // The light gets a velocity of 3 along z. After 20 frames, both the light and its
            // frame must carry PropsDamagedTag and the green lamp must be hidden.
            manager.SetComponentData(light, new PhysicsVelocity { Linear = new float3(0, 0, 3) });
            city.Frames(20);

            Assert.True(manager.IsComponentEnabled<PropsDamagedTag>(light));
            Assert.True(manager.IsComponentEnabled<PropsDamagedTag>(frame));
            Assert.False(manager.IsComponentEnabled<MaterialMeshInfo>(green));

            // Moving the cull point 500 along x takes the light out of range. The reset then puts
            // it back at (20, 0, 0) and clears the damage tags on both the light and its frame.
            MoveCullPoint(city, new float3(500, 0, 0));
            city.Frames(3);

            Assert.Equal(new float3(20, 0, 0), manager.GetComponentData<LocalTransform>(light).Position);
            Assert.False(manager.IsComponentEnabled<PropsDamagedTag>(light));
            Assert.False(manager.IsComponentEnabled<PropsDamagedTag>(frame));
        }

        [Fact]
        public void LevelSectionStreamsInAndOutByDistanceFromTheCullPoint()
        {
            using var city = City(false);
            city.Frames(3);
            // The bench is the one prop that is not a light, and it is baked at (90, 0, 0).
            var bench = All<PropsComponent>(city).Single(p => !city.EntityManager.HasComponent<LightPropTag>(p));
            Assert.Equal(new float3(90, 0, 0), city.EntityManager.GetComponentData<LocalTransform>(bench).Position);

            // At x = -40 the cull point is 130 from the bench, so its section streams out and only
            // the light remains. Back at the origin, 90 away, the section streams in again and
            // both props are present.
            MoveCullPoint(city, new float3(-40, 0, 0));
            city.Frames(3);
            Assert.Single(All<PropsComponent>(city));

            MoveCullPoint(city, new float3(0, 0, 0));
            city.Frames(3);
            Assert.Equal(2, All<PropsComponent>(city).Length);
        }
    }
}
