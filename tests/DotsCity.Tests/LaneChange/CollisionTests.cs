/*
 * Checks that a pedestrian walking into a stationary car first marks the car as a navigation
 * obstacle and then collides with it. One car runs on a 60 m road for 600 frames until it is idle.
 * Next, a pedestrian from the first prefab is placed 3 m to one side of the car and sent towards a
 * point 6 m to the other side, so its straight way runs through the car. Two frames later, its nav
 * agent must name the car as its obstacle and ask for a new target, with no collision yet. Within
 * 180 more frames the collision tag must turn on next to the car.
 */
using System.Linq;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Simulation.Npc.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Traffic.TrafficTests;

namespace DotsCity.Tests.LaneChange
{
    public class CollisionTests
    {
        [Fact]
        public void APedestrianWalkingIntoACarCollidesWithItAndReplansTheWayTheCarBlocks()
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(60, 0, 0) });
            using var traffic = new TrafficCity(1, road, pedestrians: true);
            traffic.City.Frames(600);
            var car = traffic.Cars.Single();
            var manager = traffic.City.EntityManager;
            // The car must be idle, so its position stays fixed and can serve as the expected
            // collision point.
            Assert.True(manager.IsComponentEnabled<TrafficIdleTag>(car));

            var transform = traffic.Get<LocalTransform>(car);
            // Crossing up with the car's forward gives a horizontal vector at right angles to the
            // car's heading.
            var side = math.cross(math.up(), transform.Forward());
            var from = transform.Position + side * 3;
            var to = transform.Position - side * 6;
            // The pedestrian is made from the first prefab in the singleton prefab buffer.
            var prefab = manager.CreateEntityQuery(typeof(PedestrianEntityPrefabContainer)).GetSingletonBuffer<PedestrianEntityPrefabContainer>()[0].PrefabEntity;
            var pedestrian = manager.Instantiate(prefab);
            manager.SetComponentData(pedestrian, LocalTransform.FromPositionRotation(from, quaternion.LookRotationSafe(to - from, math.up())));
            manager.SetComponentData(pedestrian, new DestinationComponent { PreviousDestination = from, Value = to });
            // The MovingToNextTargetPoint state starts the pedestrian walking towards to straight
            // away.
            manager.SetComponentData(pedestrian, new NextStateComponent(ActionState.MovingToNextTargetPoint));
            traffic.City.Frames(2);

            Assert.True(manager.IsComponentEnabled<UpdateNavTargetTag>(pedestrian));
            Assert.Equal(car, traffic.Get<NavAgentComponent>(pedestrian).ObstacleEntity);
            // The path end is still the original target, so replanning routes around the car
            // rather than changing the destination.
            Assert.Equal(to, traffic.Get<NavAgentComponent>(pedestrian).PathEndPosition);
            Assert.False(manager.IsComponentEnabled<HasCollisionTag>(pedestrian));

            var collided = false;

            for (int i = 0; i < 180 && !collided; i++)
            {
                traffic.City.Frames(1);
                collided = manager.IsComponentEnabled<HasCollisionTag>(pedestrian);
            }

            Assert.True(collided);
            // The collision point must equal the car position read before the pedestrian was
            // spawned. This holds because the car stayed idle.
            Assert.Equal(transform.Position, traffic.Get<CollisionComponent>(pedestrian).CollidablePosition);
            Assert.True(math.distance(traffic.Get<LocalTransform>(pedestrian).Position, transform.Position) < 1.5f);
        }
    }
}
