/*
 * Checks how the culling systems sort entities into four states, by distance from a cull point and
 * by the main camera's view, with each state mirrored by exactly one enabled tag. The first test
 * uses hand-made entities. The second runs a full player with roads, cars and pedestrians, driving
 * it until a nearby car has left range, and then checks lane nodes, cars, their hulls and
 * pedestrians together.
 */
using System.IO;
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Core
{
    public class CullingTests
    {
        /// <summary>
        /// Every entity starts with all four enableable tags on and the state at its default, so
        /// any tag that ends up off was turned off by the cull systems.
        /// </summary>
        private static Entity Culled(EntityManager manager, float3 position)
        {
            var entity = manager.CreateEntity(typeof(CullStateComponent), typeof(CulledEventTag), typeof(InPermittedRangeTag), typeof(InViewOfCameraTag), typeof(PreInitInCameraTag));
            manager.AddComponentData(entity, LocalTransform.FromPositionRotation(position, quaternion.identity));
            return entity;
        }

        /// <summary>
        /// Requires the stored state to equal the expected one and exactly the matching tag to be
        /// enabled, with the other three off.
        /// </summary>
        private static void AssertState(EntityManager manager, Entity entity, CullState state)
        {
            Assert.Equal(state, manager.GetComponentData<CullStateComponent>(entity).State);
            Assert.Equal(state == CullState.Culled, manager.IsComponentEnabled<CulledEventTag>(entity));
            Assert.Equal(state == CullState.CloseToCamera, manager.IsComponentEnabled<InPermittedRangeTag>(entity));
            Assert.Equal(state == CullState.InViewOfCamera, manager.IsComponentEnabled<InViewOfCameraTag>(entity));
            Assert.Equal(state == CullState.PreInitInCamera, manager.IsComponentEnabled<PreInitInCameraTag>(entity));
        }

        [Fact]
        public void CameraAndDistanceSetEachEntitysStateAndOneMatchingTag()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            CityWorld.Add<Camera>("Main Camera", camera => camera.gameObject.tag = "MainCamera");
            // The six range values passed here decide the states expected below. The camera tagged
            // MainCamera supplies the view.
            CityWorld.Add<CullSystemConfigAuthoring>("Cull Config", config => CityPlayer.SetCullRanges(config, 20, 40, 100, 5, 7, 20));
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            var cullPoint = manager.CreateEntity(typeof(CullPointTag));
            manager.AddComponentData(cullPoint, LocalTransform.FromPositionRotation(float3.zero, quaternion.identity));

            var near = Culled(manager, new float3(0, 0, 10));
            var middle = Culled(manager, new float3(0, 0, 30));
            var far = Culled(manager, new float3(0, 0, 60));
            var beyond = Culled(manager, new float3(0, 0, 200));
            // At 6 m it is nearer than the "near" entity, but it lies behind the camera's forward
            // direction, so it is expected as PreInitInCamera rather than InViewOfCamera.
            var behind = Culled(manager, new float3(0, 0, -6));

            city.Frames(2);

            AssertState(manager, near, CullState.InViewOfCamera);
            AssertState(manager, middle, CullState.PreInitInCamera);
            AssertState(manager, far, CullState.CloseToCamera);
            AssertState(manager, beyond, CullState.Culled);
            AssertState(manager, behind, CullState.PreInitInCamera);

            // Moving the entity 300 m out and running one more frame shows that states are
            // recomputed every frame, not only once.
            manager.SetComponentData(near, LocalTransform.FromPositionRotation(new float3(0, 0, 300), quaternion.identity));
            city.Frames(1);

            AssertState(manager, near, CullState.Culled);
        }

        [Fact]
        public void ThePlayersRoadsCarsAndPedestriansAreInViewNearTheCullPointAndCulledFarAwayWhereHullsGoBackToThePool()
        {
            var file = Path.GetTempFileName();
            // Three roads: two near the origin that cross each other, and one 400 m out along x.
            File.WriteAllText(file, "0 -100,0,5 100,0,5\n0 18,0,-100 18,0,100\n0 400,0,-100 400,0,100\n");
            using var player = new CityPlayer(TextWriter.Null);
            var options = PlayerOptions.Parse(new[] { "--roads", file, "--traffic", "16", "--density", "20", "--pedestrians", "8" });
            player.Start(options);
            var manager = player.World.EntityManager;
            // Distances are measured from the world origin, where the checks below treat the cull
            // point as lying.
            float Distance(Entity e) => math.length(manager.GetComponentData<LocalTransform>(e).Position);
            // Both filters keep only entities that have a CullStateComponent and then test one
            // enableable tag on them.
            Entity[] Culled<T>() => BakedRoadTests.All<T>(manager).Where(e => manager.HasComponent<CullStateComponent>(e) && manager.IsComponentEnabled<CulledEventTag>(e)).ToArray();
            Entity[] InView<T>() => BakedRoadTests.All<T>(manager).Where(e => manager.HasComponent<CullStateComponent>(e) && manager.IsComponentEnabled<InViewOfCameraTag>(e)).ToArray();

            // Until a car from the roads near the cull point has driven out of range (past 100 m) to a road end.
            for (int i = 0; i < 20 && !Culled<TrafficTag>().Any(c => Distance(c) < 300); i++) player.Run(60, options.FrameTime);
            File.Delete(file);

            // Within 60 m in view, beyond 100 m culled: the near roads' lane nodes and the far road's.
            Assert.All(BakedRoadTests.All<TrafficNodeComponent>(manager), n => Assert.Equal(Distance(n) < 60 ? CullState.InViewOfCamera : CullState.Culled, manager.GetComponentData<CullStateComponent>(n).State));
            // Exactly eight lane nodes lie within 60 m of the origin.
            Assert.Equal(8, InView<TrafficNodeComponent>().Length);
            // A culled car more than 300 m away belongs to the far road. One nearer than 300 m was
            // culled after driving out of range.
            Assert.Contains(Culled<TrafficTag>(), c => Distance(c) > 300);
            Assert.Contains(Culled<TrafficTag>(), c => Distance(c) < 300);
            // The hulls of the far road's cars, culled at once, went to the cars the density added (at 1 s), and follow them.
            Assert.All(InView<TrafficTag>(), c => Assert.True(Vector3.Distance(manager.GetComponentObject<Transform>(c).position, manager.GetComponentData<LocalTransform>(c).Position) < 5));
            // Culled cars, the one that left the range too, gave their hulls back to the pool.
            Assert.All(Culled<TrafficTag>(), c => Assert.False(manager.HasComponent<Transform>(c)));
            // Pedestrians follow the same split. The bound of 61 leaves a small margin over the 60
            // m view distance.
            Assert.Contains(Culled<PedestrianMovementSettings>(), p => Distance(p) > 300);
            Assert.All(InView<PedestrianMovementSettings>(), p => Assert.True(Distance(p) < 61));
        }
    }
}
