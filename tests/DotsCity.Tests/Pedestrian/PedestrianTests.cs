/*
 * xUnit tests that build a city world over the test roads, step it frame by frame and then read
 * ECS components to check pedestrian behaviour. They cover spawning and walking between connected
 * nodes, waiting at lit crosswalks, removal and respawn, spawn events, closest-node lookup,
 * capacity nodes, the NPC hash map setting, crosswalk config baking, the spawn and custom-path
 * services, the command-line player and idle nodes. Most tests start from City, then use All and
 * Get to find entities and read their components. Many tests also instantiate a pedestrian prefab
 * by hand and set its transform, destination or state directly.
 */
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Npc.Authoring;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Pedestrian
{
    public class PedestrianTests
    {
        /// <summary>A city of the test roads whose pedestrian initializer keeps this many pedestrians.</summary>
        internal static CityWorld City(int pedestrians, bool spawnEvents = false, bool? npcHashMap = null, System.Action<PedestrianInitializer> setup = null)
        {
            // The world is created first, and roads are generated only after the initializer and
            // bootstrap are configured. Three frames are then stepped, so every caller gets a
            // world that has already updated.
            var city = new CityWorld();

            // A null npcHashMap leaves the NPC config subscene out entirely. True or false adds
            // it, with registerHashmap set to that value.
            if (npcHashMap.HasValue)
            {
                NpcConfig(npcHashMap.Value);
            }

            CityWorld.Add<PedestrianInitializer>("Pedestrians", p =>
            {
                p.MinPedestrianCount = pedestrians;
                p.InvokeSpawnEvent = spawnEvents;
                // setup runs after the count and spawn-event flag are assigned, so it can override
                // either of them.
                setup?.Invoke(p);
            });
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            RoadScene.Build().generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);
            return city;
        }

        /// <summary>
        /// Takes every entity that has T at the moment of the call and copies it into a managed
        /// array, so LINQ and xUnit asserts can run over it.
        /// </summary>
        internal static Entity[] All<T>(CityWorld city) =>
            city.EntityManager.CreateEntityQuery(typeof(T)).ToEntityArray(Allocator.Temp).ToArray();

        /// <summary>
        /// Returns a copy of the struct component, so a changed value must be written back with
        /// SetComponentData, as the idle-node test does.
        /// </summary>
        internal static T Get<T>(CityWorld city, Entity entity) where T : unmanaged, IComponentData => city.EntityManager.GetComponentData<T>(entity);

        [Fact]
        public void PedestriansSpawnOnPedestrianNodesAndWalkFromNodeToConnectedNode()
        {
            // The first 60 frames let the twenty pedestrians spawn, and each one's first
            // destination node is then recorded.
            using var city = City(20);
            city.Frames(60);
            var pedestrians = All<PedestrianMovementSettings>(city);
            var first = pedestrians.ToDictionary(p => p, p => Get<DestinationComponent>(city, p).DestinationNode);

            city.Frames(1200);

            // After 1200 more frames there are still exactly 20 pedestrians, and each destination
            // is still a pedestrian node.
            Assert.Equal(20, All<PedestrianMovementSettings>(city).Length);
            Assert.All(pedestrians, p => Assert.True(city.EntityManager.HasComponent<NodeSettingsComponent>(Get<DestinationComponent>(city, p).DestinationNode)));
            // More than ten of the twenty must have moved on to a destination other than their
            // first one.
            var walkedOn = pedestrians.Where(p => Get<DestinationComponent>(city, p).DestinationNode != first[p]).ToArray();
            Assert.True(walkedOn.Length > 10);
            Assert.All(walkedOn, p =>
            {
                var destination = Get<DestinationComponent>(city, p);
                // Each new destination must connect to the node just left. The pedestrian must
                // also be within 30 units of that node, so it is following the connection rather
                // than jumping.
                Assert.True(PedestrianNodeEntityUtils.IsConnectedTo(city.EntityManager, destination.PreviuosDestinationNode, destination.DestinationNode));
                Assert.True(math.distance(Get<LocalTransform>(city, p).Position, Get<LocalTransform>(city, destination.PreviuosDestinationNode).Position) < 30);
            });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void APedestrianWaitsAtALitCrosswalkUntilTheCrossedRoadsCarsHaveRed(bool baked)
        {
            // The baked cross brings its own pedestrians, while City(0) makes a world whose
            // initializer keeps no pedestrians around the one placed by hand.
            using var city = baked ? BakedRoadTests.BakedCross(pedestrians: true) : City(0);
            var manager = city.EntityManager;
            // source is any node with a light, and target is another lit node that source's light
            // settings treat as the other end of its crosswalk.
            var lit = All<NodeLightSettingsComponent>(city).Where(n => Get<NodeLightSettingsComponent>(city, n).LightEntity != Entity.Null).ToArray();
            var source = lit[0];
            var target = lit.First(n => n != source && Get<NodeLightSettingsComponent>(city, source).IsCrosswalk(Get<NodeLightSettingsComponent>(city, n)));
            var light = Get<NodeLightSettingsComponent>(city, source).LightEntity;
            var from = Get<LocalTransform>(city, source).Position;
            var to = Get<LocalTransform>(city, target).Position;
            // The crossed car lane is the lit traffic node nearest the crosswalk midpoint. For
            // example, endpoints at (0,0,0) and (0,0,10) give a midpoint of (0,0,5).
            var crossedLane = All<TrafficNodeComponent>(city).Where(n => Get<TrafficNodeComponent>(city, n).LightEntity != Entity.Null)
                .OrderBy(n => math.distance(Get<LocalTransform>(city, n).Position, (from + to) / 2)).First();
            var carLight = Get<TrafficNodeComponent>(city, crossedLane).LightEntity;

            // The test waits until the cars have green, so the pedestrian arrives while crossing
            // is not allowed. This loop has no frame limit.
            while (Get<LightHandlerComponent>(city, carLight).State != LightState.Green)
            {
                city.Frames(1);
            }

            // The first prefab in the singleton prefab buffer is placed at source, with a
            // destination across the crosswalk that is gated by source's light.
            var prefab = manager.CreateEntityQuery(typeof(PedestrianEntityPrefabContainer)).GetSingletonBuffer<PedestrianEntityPrefabContainer>()[0].PrefabEntity;
            var pedestrian = manager.Instantiate(prefab);
            manager.SetComponentData(pedestrian, LocalTransform.FromPositionRotation(from, quaternion.identity));
            manager.SetComponentData(pedestrian, new DestinationComponent { PreviuosDestinationNode = source, DestinationNode = target, PreviousDestination = from, Value = to, DestinationLightEntity = light });
            // WaitForGreenLight is requested through NextStateComponent. Thirty frames later the
            // state must be applied, IdleTag enabled and the position unchanged.
            manager.SetComponentData(pedestrian, new NextStateComponent(ActionState.WaitForGreenLight));
            city.Frames(30);
            Assert.Equal(ActionState.WaitForGreenLight, Get<StateComponent>(city, pedestrian).ActionState);
            Assert.True(manager.IsComponentEnabled<IdleTag>(pedestrian));
            Assert.Equal(from, Get<LocalTransform>(city, pedestrian).Position);

            // Frames are stepped for at most 1800 frames, until the pedestrian starts crossing.
            for (int i = 0; i < 1800 && Get<StateComponent>(city, pedestrian).ActionState != ActionState.CrossingTheRoad; i++)
            {
                city.Frames(1);
            }

            // Crossing may start only once the crossed lane's car light is red.
            Assert.Equal(LightState.Red, Get<LightHandlerComponent>(city, carLight).State);
            city.Frames(60);
            // After 60 more frames, the pedestrian must be more than half a unit closer to the
            // target than its starting point was.
            Assert.True(math.distance(Get<LocalTransform>(city, pedestrian).Position, to) < math.distance(from, to) - 0.5f);
        }

        [Fact]
        public void DeadOrClearedPedestriansLeaveTheWorldAndTheSpawnerReplacesThem()
        {
            using var city = City(10);
            city.Frames(60);
            // Of ten pedestrians, one loses AliveTag and another gets a ragdoll event. Both must
            // be gone within 60 frames while the count returns to ten.
            var dead = All<PedestrianMovementSettings>(city)[0];
            var ragdoll = All<PedestrianMovementSettings>(city)[1];

            city.EntityManager.SetComponentEnabled<AliveTag>(dead, false);
            city.EntityManager.AddComponent<RagdollActivateEventTag>(ragdoll);
            city.Frames(60);

            Assert.False(city.EntityManager.Exists(dead));
            Assert.False(city.EntityManager.Exists(ragdoll));
            Assert.Equal(10, All<PedestrianMovementSettings>(city).Length);

            var before = All<PedestrianMovementSettings>(city);
            // Clearing through the cleaner system must remove every pedestrian that existed
            // before, and the spawner must refill the world to ten.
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
            // A pedestrian that has lived 60 frames no longer has its spawn event enabled.
            Assert.False(manager.IsComponentEnabled<SpawnEventTag>(pedestrian));

            // Killing one pedestrian forces a replacement. The loop steps single frames with no
            // limit until some pedestrian shows an enabled SpawnEventTag.
            manager.SetComponentEnabled<AliveTag>(pedestrian, false);
            Entity[] spawned;

            do
            {
                city.Frames(1);
                spawned = All<PedestrianMovementSettings>(city).Where(p => manager.IsComponentEnabled<SpawnEventTag>(p)).ToArray();
            }
            while (spawned.Length == 0);

            // One frame later, the tag is disabled again on every pedestrian found.
            city.Frames(1);
            Assert.All(spawned, p => Assert.False(manager.IsComponentEnabled<SpawnEventTag>(p)));
        }

        [Fact]
        public void TheClosestPedestrianNodeIsFoundFromTheNodeHashMap()
        {
            using var city = City(0);
            var nodes = All<NodeSettingsComponent>(city);
            var position = new float3(12, 0, 40);
            // The nearest node is found by brute force over all nodes, and the static hash map
            // lookup must return the same entity and its exact position.
            var nearest = nodes.OrderBy(n => math.distance(Get<LocalTransform>(city, n).Position, position)).First();

            Assert.Equal(nearest, NodeHashMapSystem.GetClosestNode(position, out var nodePosition));
            Assert.Equal(Get<LocalTransform>(city, nearest).Position, nodePosition);
        }

        /// <summary>The scene's NPC common config, baked from the subscene.</summary>
        private static void NpcConfig(bool registerHashmap) => CityWorld.Add<SubScene>("EntitySubScene", subScene =>
        {
            // The private config fields are set by name through RoadScene.SetField. The authoring
            // object is parented under the subscene content so it is baked with it.
            var settings = ScriptableObject.CreateInstance<NpcCommonSettingsConfig>();
            RoadScene.SetField(settings, "registerHashmap", registerHashmap);
            var authoring = new GameObject("Npc Config").AddComponent<NpcCommonConfigAuthoring>();
            authoring.transform.SetParent(subScene.Content, false);
            RoadScene.SetField(authoring, "npcCommonSettingsConfig", settings);
        });

        [Fact]
        public void ASpawnCapacityNodeStopsSpawningWhileItsCapacityOfNpcsStandsOnIt()
        {
            using var city = City(0, npcHashMap: true);
            var manager = city.EntityManager;
            var node = All<NodeSettingsComponent>(city)[0];
            // The first node gets a spawn capacity of one place, and after one frame it is still
            // enabled.
            manager.AddComponent<SpawnCapacityTag>(node);
            manager.SetComponentData(node, new NodeCapacityComponent { MaxAvailableCount = 1 });
            city.Frames(1);
            Assert.True(manager.IsComponentEnabled<NodeSettingsComponent>(node));

            var prefab = manager.CreateEntityQuery(typeof(PedestrianEntityPrefabContainer)).GetSingletonBuffer<PedestrianEntityPrefabContainer>()[0].PrefabEntity;
            var pedestrian = manager.Instantiate(prefab);
            // A hand-made idle pedestrian stands one unit from the node. The asserts treat
            // CurrentCount as free places: 0 while this NPC stands there, and 1 with the node
            // re-enabled once it is no longer alive.
            manager.SetComponentData(pedestrian, LocalTransform.FromPositionRotation(Get<LocalTransform>(city, node).Position + new float3(1, 0, 0), quaternion.identity));
            manager.SetComponentEnabled<IdleTag>(pedestrian, true);
            city.Frames(2);

            Assert.False(manager.IsComponentEnabled<NodeSettingsComponent>(node));
            Assert.Equal(0, Get<NodeCapacityComponent>(city, node).CurrentCount);

            manager.SetComponentEnabled<AliveTag>(pedestrian, false);
            city.Frames(2);
            Assert.True(manager.IsComponentEnabled<NodeSettingsComponent>(node));
            Assert.Equal(1, Get<NodeCapacityComponent>(city, node).CurrentCount);
        }

        [Fact]
        public void WithoutHashmapRegistrationTheNpcConfigKeepsNoNpcHashMap()
        {
            // With registerHashmap false, the baked config after 30 frames reports hashing off and
            // zero capacity, and no NpcHashMapSystem singleton entity exists.
            using var city = City(5, npcHashMap: false);
            city.Frames(30);

            var config = city.EntityManager.CreateEntityQuery(typeof(NpcCommonConfigReference)).GetSingleton<NpcCommonConfigReference>().Config.Value;
            Assert.False(config.HashEnabled);
            Assert.Equal(0, config.NpcHashMapCapacity);
            Assert.Equal(0, city.EntityManager.CreateEntityQuery(typeof(NpcHashMapSystem.Singleton)).CalculateEntityCount());
        }

        [Fact]
        public void TheCrosswalkConfigIsBakedWithItsSpeedInMetresPerSecond()
        {
            // This world has no roads and only the crosswalk config authoring. The authored
            // minSpeed of 36 must bake to 10, that is 36 / 3.6, compared to four decimal places.
            // IdleAction must default to WaitForGreenLight.
            using var city = new CityWorld();
            CityWorld.Add<SubScene>("EntitySubScene", subScene =>
            {
                var authoring = new GameObject("Crosswalk Config").AddComponent<PedestrianCrosswalkConfigAuthoring>();
                authoring.transform.SetParent(subScene.Content, false);
                RoadScene.SetField(authoring, "minSpeed", 36f);
            });
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            city.Frames(2);

            var config = city.EntityManager.CreateEntityQuery(typeof(CrosswalkConfigReference)).GetSingleton<CrosswalkConfigReference>().Config.Value;
            Assert.Equal(10f, config.MinSpeed, 4);
            Assert.Equal(ActionState.WaitForGreenLight, config.IdleAction);
        }

        [Fact]
        public void TheSpawnServiceSpawnsAPedestrianAtTheRequestedNode()
        {
            using var city = City(0);
            // The service is added after City, and one frame is stepped before use. The node
            // chosen has at least one connection, so a next destination exists.
            var service = CityWorld.Add<PedestrianSpawnService>("Pedestrian Spawn Service");
            city.Frames(1);
            var node = All<NodeSettingsComponent>(city).First(n => city.EntityManager.GetBuffer<NodeConnectionDataElement>(n).Length > 0);

            service.Spawn(node);
            city.Frames(2);

            // Exactly one pedestrian must exist. It must start from the requested node and head to
            // a connected node in the moving state.
            var pedestrian = Assert.Single(All<PedestrianMovementSettings>(city));
            var destination = Get<DestinationComponent>(city, pedestrian);
            Assert.Equal(node, destination.PreviuosDestinationNode);
            Assert.True(PedestrianNodeEntityUtils.IsConnectedTo(city.EntityManager, node, destination.DestinationNode));
            Assert.Equal(ActionState.MovingToNextTargetPoint, Get<StateComponent>(city, pedestrian).ActionState);
        }

        [Fact]
        public void APedestrianFollowsACustomRouteToTheChosenNode()
        {
            using var city = City(0);
            var spawn = CityWorld.Add<PedestrianSpawnService>("Pedestrian Spawn Service");
            var paths = CityWorld.Add<PedestrianCustomPathService>("Pedestrian Custom Path Service");
            city.Frames(1);
            var nodes = All<NodeSettingsComponent>(city);
            // Nodes nearest two fixed points serve as start and goal, and every status change is
            // recorded in order.
            Entity Nearest(float3 point) => nodes.OrderBy(n => math.distance(Get<LocalTransform>(city, n).Position, point)).First();
            var target = Nearest(new float3(10, 0, 70));
            var statuses = new System.Collections.Generic.List<PathStatus>();
            paths.OnStatusUpdated += (entity, status) => statuses.Add(status);

            spawn.Spawn(Nearest(new float3(-30, 0, 10)));
            city.Frames(2);
            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            // The route is set, three frames run, and only then is the path started.
            paths.SetFollowPath(pedestrian, target);
            city.Frames(3);
            paths.StartPath(pedestrian);

            // The test steps at most 3000 frames with a frame time of 0.1 until the status reads
            // Complete.
            for (int i = 0; i < 3000 && paths.GetStatus(pedestrian) != PathStatus.Complete; i++)
            {
                city.Frames(1, 0.1f);
            }

            city.Frames(30);
            // The statuses must be exactly Found, OnTheWay and Complete, with none repeated. The
            // pedestrian must end idle within 1.5 units of the goal.
            Assert.Equal(new[] { PathStatus.Found, PathStatus.OnTheWay, PathStatus.Complete }, statuses);
            Assert.True(math.distance(Get<LocalTransform>(city, pedestrian).Position, Get<LocalTransform>(city, target).Position) < 1.5f);
            Assert.Equal(ActionState.Idle, Get<StateComponent>(city, pedestrian).ActionState);
        }

        [Fact]
        public void ThePlayerWalksItsPedestriansOnTheRoadFile()
        {
            var file = System.IO.Path.GetTempFileName();
            // The temporary file holds two road lines, which the player reads through its --roads
            // option.
            System.IO.File.WriteAllText(file, "0 -90,0,10 110,0,10\n16.7 10,0,-90 10,0,110\n");
            var output = new System.IO.StringWriter();

            using (var player = new CityPlayer(output))
            {
                // The player runs 120 frames with 8 pedestrians, and its text output must report
                // all 8 along with a walking figure.
                var options = PlayerOptions.Parse(new[] { "--frames", "120", "--roads", file, "--pedestrians", "8" });
                player.Start(options);
                player.Run(options.Frames, options.FrameTime);
            }

            Assert.Contains("pedestrians: 8, walking ", output.ToString());
            System.IO.File.Delete(file);
        }

        [Fact]
        public void APedestrianStandsAtAnIdleNodeForItsIdleTimeThenWalksOn()
        {
            using var city = City(0);
            var manager = city.EntityManager;
            var spawn = CityWorld.Add<PedestrianSpawnService>("Pedestrian Spawn Service");
            var nodes = All<NodeSettingsComponent>(city);

            // Every node becomes an Idle node whose minimum and maximum idle time are both 2, so
            // the idle duration is fixed rather than drawn from a range.
            foreach (var node in nodes)
            {
                var settings = Get<NodeSettingsComponent>(city, node);
                settings.NodeType = PedestrianNodeType.Idle;
                manager.SetComponentData(node, settings);
                manager.AddComponentData(node, new NodeIdleComponent { MinIdleTime = 2, MaxIdleTime = 2 });
            }

            city.Frames(1);
            spawn.Spawn(nodes.First(n => manager.GetBuffer<NodeConnectionDataElement>(n).Length > 0));
            city.Frames(2);
            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            // The first destination is the node where the pedestrian will stand idle. The
            // following loop has no frame limit.
            var idleNode = Get<DestinationComponent>(city, pedestrian).DestinationNode;

            while (Get<StateComponent>(city, pedestrian).ActionState != ActionState.Idle)
            {
                city.Frames(1);
            }

            var standing = Get<LocalTransform>(city, pedestrian).Position;
            // After 100 frames, the pedestrian must still be idle and in the same place.
            city.Frames(100);
            Assert.True(manager.IsComponentEnabled<IdleTag>(pedestrian));
            Assert.Equal(standing, Get<LocalTransform>(city, pedestrian).Position);

            // After 40 more frames, it must have left the idle node, with that node recorded as
            // its previous destination and its position changed.
            city.Frames(40);
            Assert.Equal(ActionState.MovingToNextTargetPoint, Get<StateComponent>(city, pedestrian).ActionState);
            Assert.Equal(idleNode, Get<DestinationComponent>(city, pedestrian).PreviuosDestinationNode);
            Assert.NotEqual(standing, Get<LocalTransform>(city, pedestrian).Position);
        }
    }
}
