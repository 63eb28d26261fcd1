/*
 * Bakes a crossroad city together with a road debugger that asks for an idle car halfway along the
 * west road's eastbound lane. It checks that the debugger's lane buffer points at the baked lane,
 * and that the car appears there idle. It also checks that destroying the debugger entity removes
 * the car or hands it back to the pool.
 */
using System.Linq;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Debug;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.Road
{
    public class RoadDebuggerTests
    {
        [Fact]
        public void ARoadDebuggerBakesItsLanesPutsItsCarThereAndTakesItAwayWhenItGoes()
        {
            // An idle car halfway along the west road's eastbound lane.
            using var city = BakedRoadTests.BakedCross(1, scene =>
            {
                var debugger = new UnityEngine.GameObject("Road Debugger").AddComponent<TrafficRoadDebuggerAuthoring>();
                debugger.transform.SetParent(scene.Content, false);
                // Unity's Vector3 == compares within a small tolerance, so this picks the node at
                // the west end of the road.
                var west = scene.Content.GetComponentsInChildren<TrafficNode>(true).Single(n => n.transform.position == new UnityEngine.Vector3(-90, 0, 10));
                debugger.Lanes.Add(new TrafficRoadDebuggerAuthoring.Lane { TrafficNode = west, IdleCar = true, SpawnDelay = 0.5f, NormalizedPathPosition = 0.5f });
            });
            var entityManager = city.EntityManager;
            var debuggerEntity = BakedRoadTests.All<TrafficRoadDebuggerInfo>(entityManager).Single();
            var lane = entityManager.GetBuffer<DebugRoadLaneElement>(debuggerEntity)[0];
            // The lane entity for that node sits 2 m to its side, at z = 8.
            Assert.Equal(BakedRoadTests.LaneAt(entityManager, new float3(-90, 0, 8)), lane.TrafficNodeEntity);
            // The init flag is already off once the baked city is returned.
            Assert.False(entityManager.IsComponentEnabled<TrafficRoadDebuggerInit>(debuggerEntity));

            city.Frames(60);
            // The lane runs from x = -90 to the crossroad node at x ≈ 2.94, so position 0.5 is
            // about (-90 + 2.94) / 2 ≈ -43.5.
            var car = BakedRoadTests.All<TrafficTag>(entityManager).Single(c => math.distance(entityManager.GetComponentData<LocalTransform>(c).Position, new float3(-43.5f, 0, 8)) < 1f);
            Assert.True(entityManager.IsComponentEnabled<TrafficIdleTag>(car));

            // The debugger goes (its sub-scene section unloads): its car goes back to the pool.
            entityManager.DestroyEntity(debuggerEntity);
            city.Frames(3);
            Assert.False(entityManager.Exists(debuggerEntity));
            // Either outcome counts: the car entity is gone, or it still exists with its pooled
            // flag enabled.
            Assert.True(!entityManager.Exists(car) || entityManager.IsComponentEnabled<PooledEventTag>(car));
        }
    }
}
