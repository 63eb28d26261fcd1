/*
 * Covers baking a train object with two wagon objects into a linked chain of entities, placing a
 * spawned train's wagons in line once its mono init tag is removed, and running a spawned train
 * through its rigidbody to a station stop. The baking test builds its own subscene. The other two
 * use PublicTransportTests.Run for two frames and then step the player themselves.
 */
using System.Linq;
using DotsCity.Player;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Components;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Rentanix.DotsCity.Simulation.Train;
using Rentanix.DotsCity.Simulation.Train.Authoring;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Train
{
    public class TrainTests
    {
        [Fact]
        public void ATrainOfWagonsIsBakedWithEachWagonFollowingTheCarAhead()
        {
            using var city = new CityWorld();
            CityWorld.Add<SubScene>("EntitySubScene", subScene =>
            {
                TrafficScene.BuildSubScene(subScene.Content, 0);
                var train = new GameObject("Train");
                train.transform.SetParent(subScene.Content, false);
                var wagons = new[] { new GameObject("Wagon 1"), new GameObject("Wagon 2") };

                foreach (var wagon in wagons)
                {
                    wagon.transform.SetParent(subScene.Content, false);
                }

                // The wagons are given in this order, and the asserts below show it becomes the
                // chain: wagon 1 follows the train and wagon 2 follows wagon 1.
                RoadScene.SetField(train.AddComponent<TrafficParentWagonAuthoring>(), "wagons", wagons.ToList());
            });
            // One frame bakes the subscene into entities.
            city.Frames(1);
            var manager = city.EntityManager;

            var parent = manager.CreateEntityQuery(typeof(TrainParentTag)).ToEntityArray(Allocator.Temp).Single();
            Assert.True(manager.IsComponentEnabled<TrafficCustomMovementTag>(parent));
            Assert.True(manager.HasComponent<TrainWagonMonoInitTag>(parent));
            var wagons = manager.GetBuffer<TrafficWagonElement>(parent).AsNativeArray().ToArray().Select(w => w.Entity).ToArray();
            Assert.Equal(2, wagons.Length);
            // Each wagon's NextEntity is the car directly ahead of it.
            Assert.Equal(parent, manager.GetComponentData<TrainComponent>(wagons[0]).NextEntity);
            Assert.Equal(wagons[0], manager.GetComponentData<TrainComponent>(wagons[1]).NextEntity);

            foreach (var wagon in wagons)
            {
                Assert.Equal(parent, manager.GetComponentData<TrafficWagonComponent>(wagon).OwnerEntity);
                Assert.True(manager.IsComponentEnabled<TrafficCustomMovementTag>(wagon));
                Assert.True(manager.HasComponent<IgnoreCullPhysicsTag>(wagon));
            }
        }

        [Fact]
        public void TheWagonsOfASpawnedTrainArePlacedInLineBehindIt()
        {
            using var player = TrafficPublic.PublicTransportTests.Run(2, new System.IO.StringWriter());
            var manager = player.World.EntityManager;
            var train = manager.CreateEntityQuery(typeof(TrainParentTag)).ToEntityArray(Allocator.Temp).Single();

            // Up to 10 frames for the init tag to be removed, which is when the wagons have been
            // placed.
            for (int i = 0; i < 10 && manager.HasComponent<TrainWagonMonoInitTag>(train); i++)
            {
                player.Run(1, 1f / 60f);
            }

            Assert.False(manager.HasComponent<TrainWagonMonoInitTag>(train));
            var ahead = manager.GetComponentData<LocalTransform>(train);
            var aheadLength = manager.GetComponentData<Rentanix.DotsCity.Core.BoundsComponent>(train).Extents.z;

            foreach (var wagon in manager.GetBuffer<TrafficWagonElement>(train).AsNativeArray().ToArray())
            {
                var transform = manager.GetComponentData<LocalTransform>(wagon.Entity);
                // This check is tighter than the 0.05 used while running. A dot product above
                // 0.9999 keeps each wagon's heading within about 0.81° of the car ahead.
                Assert.True(math.distance(ahead.Position - ahead.Forward() * (aheadLength + 0.5f), transform.Position) < 0.001f);
                Assert.True(math.dot(ahead.Forward(), transform.Forward()) > 0.9999f);
                ahead = transform;
                aheadLength = 0;
            }
        }

        [Fact]
        public void ASpawnedTrainRunsOnItsRouteThroughItsRigidbodyAndWaitsAtAStationAsItsBehaviourSays()
        {
            // A frame a physics step: the train's body is moved once each step.
            const float Step = 0.02f;
            using var player = TrafficPublic.PublicTransportTests.Run(2, new System.IO.StringWriter());
            var manager = player.World.EntityManager;
            var train = manager.CreateEntityQuery(typeof(TrainParentTag)).ToEntityArray(Allocator.Temp).Single();
            // A bare station entity with node settings and a 1 s minimum idle time, while
            // MaxIdleTime is left at 0.
            var station = manager.CreateEntity(typeof(NodeSettingsComponent));
            manager.SetComponentData(station, new NodeSettingsComponent { NodeType = Rentanix.Gameplay.Road.PedestrianNodeType.PublicTraffic });
            manager.AddComponentData(station, new NodeIdleComponent { MinIdleTime = 1 });
            var lane = manager.GetComponentData<TrafficDestinationComponent>(train).DestinationNode;
            // The train's destination node is given this capacity pointing at the station, so the
            // train stops there on arrival.
            manager.SetComponentData(lane, new TrafficNodeCapacityComponent { Capacity = -1, PedestrianNodeEntity = station });
            var start = manager.GetComponentData<LocalTransform>(train).Position;

            // Up to 600 steps (12 s at 0.02 s per step) until the train has the public idle
            // component.
            for (int i = 0; i < 600 && !manager.HasComponent<TrafficPublicIdleComponent>(train); i++)
            {
                player.Run(1, Step);
            }

            var rigidbody = manager.GetComponentObject<Rigidbody>(train);
            Assert.IsType<TrainStationBehaviour>(rigidbody.GetComponent<TrainBehaviourBase>());
            var position = manager.GetComponentData<LocalTransform>(train).Position;
            Assert.True(math.distance(start, position) > 5);
            Assert.True(math.distance(position, rigidbody.transform.position) < 0.5f);
            // After 150 more steps (3 s) it is still idle with speed 0. After 250 steps more (8 s
            // in all) it has left and is moving.
            player.Run(150, Step);
            Assert.True(manager.HasComponent<TrafficPublicIdleComponent>(train));
            Assert.Equal(0, manager.GetComponentData<SpeedComponent>(train).Value);
            player.Run(250, Step);
            Assert.False(manager.HasComponent<TrafficPublicIdleComponent>(train));
            Assert.True(manager.GetComponentData<SpeedComponent>(train).Value > 0);
        }
    }
}
