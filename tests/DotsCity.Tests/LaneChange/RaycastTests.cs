/*
 * Checks box casting against an entity collider in both the RaycastOnly and the Hybrid detection
 * mode. An entity carrying LocalTransform, LocalToWorld, a 2 m box PhysicsCollider and
 * TrafficCustomRaycastTargetTag is placed 1 m above the lane point 40 m ahead of the car. After
 * 600 frames the car's raycast result must name that entity, and the car must be at rest within
 * the same distance bounds as the hybrid PhysX test.
 */
using System.Linq;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Traffic.TrafficTests;

namespace DotsCity.Tests.LaneChange
{
    public class RaycastTests
    {
        // Hybrid: cars cast only near a custom raycast target (the selectors' query of tagged objects).
        [Theory]
        [InlineData(DetectObstacleMode.RaycastOnly)]
        [InlineData(DetectObstacleMode.Hybrid)]
        public void ACarsBoxCastFindsABoxOnItsLaneAndTheCarStopsBeforeIt(DetectObstacleMode mode)
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(400, 0, 0) });
            using var traffic = new TrafficCity(1, road, maxSpeed: 30, configs: go =>
            {
                go.GetComponent<TrafficSettings>().TrafficSettingsConfig.DetectObstacleMode = mode;
                go.AddComponent<TrafficRaycastConfigAuthoring>();
            });
            traffic.City.Frames(3);
            var car = traffic.Cars.Single();
            var manager = traffic.City.EntityManager;
            // This is the point 40 along the car's current path, measured from the car's position.
            var lane = traffic.Graph.GetPositionOnRoad(traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex, traffic.Get<LocalTransform>(car).Position, 40, out _);
            var box = manager.CreateEntity(typeof(LocalTransform), typeof(LocalToWorld), typeof(PhysicsCollider), typeof(TrafficCustomRaycastTargetTag));
            manager.SetComponentData(box, LocalTransform.FromPositionRotation(lane + new float3(0, 1, 0), quaternion.identity));
            // The box's size matches the crate in the PhysX test, which keeps the distance bounds
            // below comparable.
            manager.SetComponentData(box, new PhysicsCollider { Value = Unity.Physics.BoxCollider.Create(new BoxGeometry { Orientation = quaternion.identity, Size = new float3(2, 2, 2) }) });
            traffic.City.Frames(600);

            var hit = traffic.Get<TrafficRaycastObstacleComponent>(car);
            Assert.True(hit.HasObstacle);
            Assert.Equal(box, hit.ObstacleEntity);
            Assert.Equal(0, traffic.Get<SpeedComponent>(car).Value);
            // This is the distance to the box centre less its 1 m half size, which must lie
            // between 2.25 and 9.75.
            Assert.InRange(math.distance(traffic.Get<LocalTransform>(car).Position, lane) - 1, 2.25f, 7 + 2.25f + 0.5f);
        }
    }
}
