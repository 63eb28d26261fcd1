/*
 * Covers physics handling around culling. It checks that physics is stripped from tagged bodies at
 * bake, that culled bodies move between physics worlds by distance from a cull point, and that the
 * pose before each physics step is recorded. Entities are either baked from a subscene or created
 * directly through the EntityManager. Frames are then advanced before reading components and the
 * PhysicsWorldIndex shared component.
 */
using Rentanix.DotsCity.Common.Authoring;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Hybrid.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Baking
{
    public class PhysicsCullingTests
    {
        /// <summary>A body whose physics a scene marks for removal at bake.</summary>
        public class DecorationAuthoring : MonoBehaviour
        {
            private class Baker : Baker<DecorationAuthoring>
            {
                public override void Bake(DecorationAuthoring authoring)
                {
                    // Bakes a full set of physics components plus RemovePhysicsTag, so the test
                    // can see each one removed.
                    var entity = GetEntity(TransformUsageFlags.Dynamic);
                    AddComponent(entity, new PhysicsVelocity());
                    AddComponent(entity, new PhysicsDamping());
                    AddComponent(entity, new PhysicsCollider());
                    AddSharedComponent(entity, new PhysicsWorldIndex(0));
                    AddComponent<RemovePhysicsTag>(entity);
                }
            }
        }

        /// <summary>
        /// One active and one inactive bench are baked. The query needs IncludeDisabledEntities
        /// because an inactive GameObject bakes to a disabled entity. The count of 2 proves both
        /// were found before their physics components are checked.
        /// </summary>
        [Fact]
        public void PhysicsIsStrippedAtBakeFromTaggedEntitiesActiveOrNot()
        {
            using var city = new CityWorld();
            CityWorld.Add<SubScene>("EntitySubScene", subScene =>
            {
                foreach (var active in new[] { true, false })
                {
                    var decoration = new GameObject("Bench");
                    decoration.transform.SetParent(subScene.Content, false);
                    decoration.AddComponent<DecorationAuthoring>();
                    decoration.SetActive(active);
                }
            });
            var manager = city.EntityManager;
            var benches = manager.CreateEntityQuery(new EntityQueryBuilder(Unity.Collections.Allocator.Temp).WithAll<RemovePhysicsTag>().WithOptions(EntityQueryOptions.IncludeDisabledEntities));

            Assert.Equal(2, benches.CalculateEntityCount());
            foreach (var bench in benches.ToEntityArray(Unity.Collections.Allocator.Temp))
            {
                Assert.False(manager.HasComponent<PhysicsVelocity>(bench));
                Assert.False(manager.HasComponent<PhysicsCollider>(bench));
                Assert.False(manager.HasComponent<PhysicsDamping>(bench));
                Assert.False(manager.HasComponent<PhysicsWorldIndex>(bench));
            }
        }

        /// <summary>
        /// Builds a cullable physics body: the extra component types first, then the Hide cull
        /// state's component set, CullPhysicsTag, a pose and the starting physics world.
        /// </summary>
        private static Entity Body(EntityManager manager, float3 position, uint world, params ComponentType[] extra)
        {
            var entity = manager.CreateEntity(extra);
            manager.AddComponent(entity, CullStateList.Hide.GetComponentSet());
            manager.AddComponent<CullPhysicsTag>(entity);
            manager.AddComponentData(entity, LocalTransform.FromPositionRotation(position, quaternion.identity));
            manager.AddSharedComponent(entity, new PhysicsWorldIndex(world));
            return entity;
        }

        /// <summary>
        /// A cull point sits at the origin, and the ranges come from CityPlayer.SetCullRanges. A
        /// static wall 40 units away that starts in world 0 must move to world 10. A car 10 units
        /// away that starts in world 10 must come into world 0, with its PhysicsVelocity taken from
        /// VelocityComponent (x = 3). Moving the wall to 5 units away must bring it back to world
        /// 0.
        /// </summary>
        [Fact]
        public void CulledStaticBodiesAreParkedAndBodiesBackInViewReturnWithTheirVelocity()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            CityWorld.Add<Camera>("Main Camera", camera => camera.gameObject.tag = "MainCamera");
            CityWorld.Add<CullSystemConfigAuthoring>("Cull Config", config => DotsCity.Player.CityPlayer.SetCullRanges(config, 20, 30, 50, 0, 0, 10));
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            var cullPoint = manager.CreateEntity(typeof(CullPointTag));
            manager.AddComponentData(cullPoint, LocalTransform.FromPositionRotation(float3.zero, quaternion.identity));

            var wall = Body(manager, new float3(0, 0, 40), 0, typeof(Static));
            var car = Body(manager, new float3(0, 0, 10), 10, typeof(PhysicsVelocity));
            manager.AddComponentData(car, new VelocityComponent { Value = new float3(3, 0, 0) });

            city.Frames(3);

            Assert.Equal(10u, manager.GetSharedComponent<PhysicsWorldIndex>(wall).Value);
            Assert.Equal(0u, manager.GetSharedComponent<PhysicsWorldIndex>(car).Value);
            Assert.Equal(3f, manager.GetComponentData<PhysicsVelocity>(car).Linear.x);

            manager.SetComponentData(wall, LocalTransform.FromPositionRotation(new float3(0, 0, 5), quaternion.identity));
            city.Frames(3);

            Assert.Equal(0u, manager.GetSharedComponent<PhysicsWorldIndex>(wall).Value);
        }

        /// <summary>
        /// A body moving at 6 units per second along x runs for 30 frames. Its
        /// InterpolateTransformData must hold that velocity and the pose from before the last step.
        /// That pose is 0.1 behind the current x, which at 6 units per second is 1/60 s of travel.
        /// </summary>
        [Fact]
        public void PosesBeforeEachPhysicsStepAreRecorded()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            var body = manager.CreateEntity(typeof(InterpolateTransformData));
            manager.AddComponentData(body, LocalTransform.FromPositionRotation(float3.zero, quaternion.identity));
            manager.AddComponentData(body, new PhysicsVelocity { Linear = new float3(6, 0, 0) });
            manager.AddSharedComponent(body, new PhysicsWorldIndex(0));

            city.Frames(30);

            var recorded = manager.GetComponentData<InterpolateTransformData>(body);
            var now = manager.GetComponentData<LocalTransform>(body).Position.x;
            Assert.Equal(6f, recorded.PreviousVelocity.Linear.x);
            // Compared to three decimal places because both x values come from accumulated float
            // steps.
            Assert.Equal(now - 0.1f, recorded.PreviousTransform.pos.x, 3);
        }
    }
}
