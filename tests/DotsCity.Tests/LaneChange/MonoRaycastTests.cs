/*
 * Checks that a hybrid car using only PhysX raycasts detects a plain GameObject collider on its
 * lane and reports the entity linked to it. A 2 m crate is placed 1 m above the lane point 40 m
 * ahead of the car, and an NpcHybridEntityRef ties it to a freshly created entity. After 600
 * frames the car's raycast result must hold the collider's instance id and that entity, and the
 * car must be at rest.
 */
using System.Linq;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Traffic.TrafficTests;

namespace DotsCity.Tests.LaneChange
{
    public class MonoRaycastTests
    {
        [Fact]
        public void AHybridCarsPhysXCastFindsTheColliderOnItsLaneWithItsEntityAndTheCarStopsBeforeIt()
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(400, 0, 0) });
            using var traffic = new TrafficCity(1, road, maxSpeed: 30, configs: go =>
            {
                go.GetComponent<TrafficSettings>().TrafficSettingsConfig.EntityType = EntityType.HybridEntityMonoPhysics;
                go.GetComponent<TrafficSettings>().TrafficSettingsConfig.DetectObstacleMode = DetectObstacleMode.RaycastOnly;
                go.AddComponent<TrafficRaycastConfigAuthoring>();
            });
            traffic.City.Frames(3);
            var car = traffic.Cars.Single();
            // This is the point 40 along the car's current path, measured from the car's position.
            var lane = traffic.Graph.GetPositionOnRoad(traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex, traffic.Get<LocalTransform>(car).Position, 40, out _);
            var npc = traffic.City.EntityManager.CreateEntity();
            var crate = new GameObject("Crate");
            crate.transform.position = lane + new float3(0, 1, 0);
            var collider = crate.AddComponent<BoxCollider>();
            collider.size = new Vector3(2, 2, 2);
            // The reference ties the crate to npc, which the hit must report as its
            // ObstacleEntity.
            crate.AddComponent<NpcHybridEntityRef>().Initialize(npc, traffic.City.EntityManager);
            traffic.City.Frames(600);

            var hit = traffic.Get<TrafficRaycastObstacleComponent>(car);
            Assert.True(hit.HasObstacle);
            Assert.Equal(collider.GetInstanceID(), hit.ColliderInstanceID);
            Assert.Equal(npc, hit.ObstacleEntity);
            Assert.Equal(0, traffic.Get<SpeedComponent>(car).Value);
            // This is the distance to the crate centre less the crate's 1 m half size; the upper
            // bound adds up to 9.75.
            Assert.InRange(math.distance(traffic.Get<LocalTransform>(car).Position, lane) - 1, 2.25f, 7 + 2.25f + 0.5f);
        }
    }
}
