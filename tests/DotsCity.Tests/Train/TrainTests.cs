using System.Linq;
using DotsCity.Player;
using Rentanix.DotsCity.Simulation.Components;
using Rentanix.DotsCity.Simulation.Traffic;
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

                RoadScene.SetField(train.AddComponent<TrafficParentWagonAuthoring>(), "wagons", wagons.ToList());
            });
            city.Frames(1);
            var manager = city.EntityManager;

            var parent = manager.CreateEntityQuery(typeof(TrainParentTag)).ToEntityArray(Allocator.Temp).Single();
            Assert.True(manager.IsComponentEnabled<TrafficCustomMovementTag>(parent));
            Assert.True(manager.HasComponent<TrainWagonMonoInitTag>(parent));
            var wagons = manager.GetBuffer<TrafficWagonElement>(parent).AsNativeArray().ToArray().Select(w => w.Entity).ToArray();
            Assert.Equal(2, wagons.Length);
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
        public void TheWagonsOfABakedTrainArePlacedInLineBehindIt()
        {
            using var player = TrafficPublic.PublicTransportTests.Run(2, new System.IO.StringWriter());
            var manager = player.World.EntityManager;
            var train = manager.CreateEntityQuery(typeof(TrainParentTag)).ToEntityArray(Allocator.Temp).Single();
            Assert.False(manager.HasComponent<TrainWagonMonoInitTag>(train));
            var ahead = manager.GetComponentData<LocalTransform>(train);

            foreach (var wagon in manager.GetBuffer<TrafficWagonElement>(train).AsNativeArray().ToArray())
            {
                var transform = manager.GetComponentData<LocalTransform>(wagon.Entity);
                Assert.True(math.distance(ahead.Position - ahead.Forward() * 0.5f, transform.Position) < 0.001f);
                Assert.Equal(ahead.Rotation, transform.Rotation);
                ahead = transform;
            }
        }
    }
}
