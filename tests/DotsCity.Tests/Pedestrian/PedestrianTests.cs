using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.Pedestrian
{
    public class PedestrianTests
    {
        /// <summary>A city of the test roads whose pedestrian initializer keeps this many pedestrians.</summary>
        private static CityWorld City(int pedestrians, bool spawnEvents = false)
        {
            var city = new CityWorld();
            CityWorld.Add<PedestrianInitializer>("Pedestrians", p =>
            {
                p.MinPedestrianCount = pedestrians;
                p.InvokeSpawnEvent = spawnEvents;
            });
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            RoadScene.Build().generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);
            return city;
        }

        private static Entity[] All<T>(CityWorld city) =>
            city.EntityManager.CreateEntityQuery(typeof(T)).ToEntityArray(Allocator.Temp).ToArray();

        private static T Get<T>(CityWorld city, Entity entity) where T : unmanaged, IComponentData => city.EntityManager.GetComponentData<T>(entity);

        [Fact]
        public void PedestriansSpawnOnPedestrianNodesAndWalkFromNodeToConnectedNode()
        {
            using var city = City(20);
            city.Frames(60);
            var pedestrians = All<PedestrianMovementSettings>(city);
            var first = pedestrians.ToDictionary(p => p, p => Get<DestinationComponent>(city, p).DestinationNode);

            city.Frames(1200);

            Assert.Equal(20, All<PedestrianMovementSettings>(city).Length);
            Assert.All(pedestrians, p => Assert.True(city.EntityManager.HasComponent<NodeSettingsComponent>(Get<DestinationComponent>(city, p).DestinationNode)));
            var walkedOn = pedestrians.Where(p => Get<DestinationComponent>(city, p).DestinationNode != first[p]).ToArray();
            Assert.True(walkedOn.Length > 10);
            Assert.All(walkedOn, p =>
            {
                var destination = Get<DestinationComponent>(city, p);
                Assert.True(PedestrianNodeEntityUtils.IsConnectedTo(city.EntityManager, destination.PreviuosDestinationNode, destination.DestinationNode));
                Assert.True(math.distance(Get<LocalTransform>(city, p).Position, Get<LocalTransform>(city, destination.PreviuosDestinationNode).Position) < 30);
            });
        }

        [Fact]
        public void APedestrianWaitsAtALitCrosswalkUntilTheCarsHaveRed()
        {
            using var city = City(0);
            var manager = city.EntityManager;
            var lit = All<NodeLightSettingsComponent>(city).Where(n => Get<NodeLightSettingsComponent>(city, n).LightEntity != Entity.Null).ToArray();
            var source = lit[0];
            var target = lit.First(n => n != source && Get<NodeLightSettingsComponent>(city, source).IsCrosswalk(Get<NodeLightSettingsComponent>(city, n)));
            var light = Get<NodeLightSettingsComponent>(city, source).LightEntity;
            var from = Get<LocalTransform>(city, source).Position;
            var to = Get<LocalTransform>(city, target).Position;

            var prefab = manager.CreateEntityQuery(typeof(PedestrianEntityPrefabContainer)).GetSingletonBuffer<PedestrianEntityPrefabContainer>()[0].PrefabEntity;
            var pedestrian = manager.Instantiate(prefab);
            manager.SetComponentData(pedestrian, LocalTransform.FromPositionRotation(from, quaternion.identity));
            manager.SetComponentData(pedestrian, new DestinationComponent { PreviuosDestinationNode = source, DestinationNode = target, PreviousDestination = from, Value = to, DestinationLightEntity = light });
            manager.SetComponentData(pedestrian, new NextStateComponent(ActionState.WaitForGreenLight));

            while (Get<LightHandlerComponent>(city, light).State == LightState.Red)
            {
                city.Frames(1);
            }

            city.Frames(30);
            Assert.Equal(ActionState.WaitForGreenLight, Get<StateComponent>(city, pedestrian).ActionState);
            Assert.True(manager.IsComponentEnabled<IdleTag>(pedestrian));
            Assert.Equal(from, Get<LocalTransform>(city, pedestrian).Position);

            while (Get<LightHandlerComponent>(city, light).State != LightState.Red)
            {
                city.Frames(1);
            }

            city.Frames(60);
            Assert.Equal(ActionState.CrossingTheRoad, Get<StateComponent>(city, pedestrian).ActionState);
            Assert.True(math.distance(Get<LocalTransform>(city, pedestrian).Position, to) < math.distance(from, to) - 0.5f);
        }

        [Fact]
        public void DeadOrClearedPedestriansLeaveTheWorldAndTheSpawnerReplacesThem()
        {
            using var city = City(10);
            city.Frames(60);
            var dead = All<PedestrianMovementSettings>(city)[0];

            city.EntityManager.SetComponentEnabled<AliveTag>(dead, false);
            city.Frames(60);

            Assert.False(city.EntityManager.Exists(dead));
            Assert.Equal(10, All<PedestrianMovementSettings>(city).Length);

            var before = All<PedestrianMovementSettings>(city);
            city.World.GetExistingSystemManaged<PedestrianCleanerSystem>().Clear();
            city.Frames(60);

            Assert.Equal(10, All<PedestrianMovementSettings>(city).Length);
            Assert.All(before, p => Assert.False(city.EntityManager.Exists(p)));
        }

        [Fact]
        public void ASpawnedPedestrianHasItsSpawnEventForOneFrame()
        {
            using var city = City(10, spawnEvents: true);
            var manager = city.EntityManager;
            city.Frames(60);
            var pedestrian = All<PedestrianMovementSettings>(city)[0];
            Assert.False(manager.IsComponentEnabled<SpawnEventTag>(pedestrian));

            manager.SetComponentEnabled<AliveTag>(pedestrian, false);
            Entity[] spawned;

            do
            {
                city.Frames(1);
                spawned = All<PedestrianMovementSettings>(city).Where(p => manager.IsComponentEnabled<SpawnEventTag>(p)).ToArray();
            }
            while (spawned.Length == 0);

            city.Frames(1);
            Assert.All(spawned, p => Assert.False(manager.IsComponentEnabled<SpawnEventTag>(p)));
        }

        [Fact]
        public void TheClosestPedestrianNodeIsFoundFromTheNodeHashMap()
        {
            using var city = City(0);
            var nodes = All<NodeSettingsComponent>(city);
            var position = new float3(12, 0, 40);
            var nearest = nodes.OrderBy(n => math.distance(Get<LocalTransform>(city, n).Position, position)).First();

            Assert.Equal(nearest, NodeHashMapSystem.GetClosestNode(position, out var nodePosition));
            Assert.Equal(Get<LocalTransform>(city, nearest).Position, nodePosition);
        }
    }
}
