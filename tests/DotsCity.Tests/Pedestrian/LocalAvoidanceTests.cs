/*
 * Checks that path avoidance is dropped for a pedestrian whose navigation is off. The first two
 * pedestrians each get the avoidance tag, one avoidance point, an obstacle steering target and an
 * obstacle entity. Only the second also has EnabledNavigationTag turned on. After one frame, the
 * first has all four reset, while the second keeps its tag and its single point.
 */
using System.Linq;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Simulation.Npc.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Traffic.TrafficTests;

namespace DotsCity.Tests.Pedestrian
{
    public class LocalAvoidanceTests
    {
        [Fact]
        public void APedestrianWithoutNavigationDropsItsPathAvoidance()
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(60, 0, 0) });
            using var traffic = new TrafficCity(0, road, pedestrians: true);
            traffic.City.Frames(60);
            var manager = traffic.City.EntityManager;
            var pedestrians = manager.CreateEntityQuery(typeof(NavAgentComponent)).ToEntityArray(Allocator.Temp).ToArray();
            // At least two pedestrians are needed, because the second serves as the navigating
            // control.
            Assert.True(pedestrians.Length >= 2);

            // Avoiding an obstacle (as path local avoidance leaves it); the second pedestrian also navigates.
            foreach (var pedestrian in pedestrians.Take(2))
            {
                manager.AddComponent<PathLocalAvoidanceEnabledTag>(pedestrian);
                manager.AddBuffer<PathPointAvoidanceElement>(pedestrian).Add(new PathPointAvoidanceElement { Point = new float3(1, 0, 1) });
                manager.SetComponentData(pedestrian, new NavAgentSteeringComponent { SteeringTarget = NavAgentSteeringTarget.Obstacle, SteeringTargetValue = new float3(1, 0, 1) });
                // The last pedestrian serves as the obstacle entity; when exactly two exist, it is
                // the second of the pair itself.
                manager.SetComponentData(pedestrian, new NavAgentComponent { ObstacleEntity = pedestrians.Last() });
            }

            manager.SetComponentEnabled<EnabledNavigationTag>(pedestrians[1], true);
            traffic.City.Frames(1);

            // The pedestrian without navigation loses the tag, the points, the steering target and
            // the obstacle.
            Assert.False(manager.IsComponentEnabled<PathLocalAvoidanceEnabledTag>(pedestrians[0]));
            Assert.Equal(0, manager.GetBuffer<PathPointAvoidanceElement>(pedestrians[0]).Length);
            Assert.False(manager.GetComponentData<NavAgentSteeringComponent>(pedestrians[0]).HasSteeringTarget);
            Assert.Equal(Entity.Null, manager.GetComponentData<NavAgentComponent>(pedestrians[0]).ObstacleEntity);
            Assert.True(manager.IsComponentEnabled<PathLocalAvoidanceEnabledTag>(pedestrians[1]));
            Assert.Equal(1, manager.GetBuffer<PathPointAvoidanceElement>(pedestrians[1]).Length);
        }
    }
}
