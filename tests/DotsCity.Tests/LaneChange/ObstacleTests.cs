/*
 * Checks that a car stops for a pedestrian crossing in front of it and moves again once the
 * pedestrian is gone. The config enables NPC obstacle detection and sets registerHashmap on the
 * common NPC settings through RoadScene.SetField. After 120 frames the car is moving. A pedestrian
 * from the first prefab in the container is then placed 9 m ahead and sent 20 m to the side in the
 * crossing state. Sixty frames later the car must report an NPC obstacle with zero throttle and
 * speed. Destroying the pedestrian must clear the obstacle and bring the speed back above 1.
 */
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Npc.Authoring;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Traffic.TrafficTests;

namespace DotsCity.Tests.LaneChange
{
    public class ObstacleTests
    {
        [Fact]
        public void ACarStopsForAPedestrianCrossingInFrontOfItAndDrivesOnWhenTheWayIsClear()
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(400, 0, 0) });
            using var traffic = new TrafficCity(1, road, pedestrians: true, configs: go =>
            {
                go.AddComponent<TrafficNpcObstacleConfigAuthoring>();
                var npc = ScriptableObject.CreateInstance<NpcCommonSettingsConfig>();
                RoadScene.SetField(npc, "registerHashmap", true);
                RoadScene.SetField(go.AddComponent<NpcCommonConfigAuthoring>(), "npcCommonSettingsConfig", npc);
            });
            traffic.City.Frames(120);
            var car = traffic.Cars.Single();
            var manager = traffic.City.EntityManager;
            Assert.True(traffic.Get<SpeedComponent>(car).Value > 1);

            var transform = traffic.Get<LocalTransform>(car);
            var ahead = transform.Position + transform.Forward() * 9;
            // The cross product of up and the car's forward is a horizontal vector perpendicular
            // to its heading, so the target lies 20 m to one side of the road.
            var across = ahead + math.cross(math.up(), transform.Forward()) * 20;
            var prefab = manager.CreateEntityQuery(typeof(PedestrianEntityPrefabContainer)).GetSingletonBuffer<PedestrianEntityPrefabContainer>()[0].PrefabEntity;
            var pedestrian = manager.Instantiate(prefab);
            manager.SetComponentData(pedestrian, LocalTransform.FromPositionRotation(ahead, quaternion.identity));
            // The walk runs straight from the point ahead of the car to the point across the road.
            manager.SetComponentData(pedestrian, new DestinationComponent { PreviousDestination = ahead, Value = across });
            manager.SetComponentData(pedestrian, new NextStateComponent(ActionState.CrossingTheRoad));
            traffic.City.Frames(60);

            Assert.True(traffic.Get<TrafficNpcObstacleComponent>(car).HasObstacle);
            Assert.Equal(0, traffic.Get<VehicleInputReader>(car).Throttle);
            Assert.Equal(0, traffic.Get<SpeedComponent>(car).Value);

            // Removing the pedestrian entity is what frees the way; 60 frames then give detection
            // and speed time to recover.
            manager.DestroyEntity(pedestrian);
            traffic.City.Frames(60);

            Assert.False(traffic.Get<TrafficNpcObstacleComponent>(car).HasObstacle);
            Assert.True(traffic.Get<SpeedComponent>(car).Value > 1);
        }
    }
}
