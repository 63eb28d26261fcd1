/*
 * Builds a city world from a generated road layout with the pedestrian services added, and checks
 * that one spawned pedestrian queues at a station and takes a place there. The initializer, spawn
 * service and bootstrap are added first, then the roads are created and three frames run, so the
 * pedestrian node entities exist. The loop then turns every node into a public-traffic station
 * with four free places, a 30 s idle time and a wait queue. After that a single pedestrian is
 * spawned and stepped until it is linked to a queue.
 */
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Xunit;

namespace DotsCity.Tests.TrafficPublic
{
    public class StationTests
    {
        [Fact]
        public void APedestrianReachingAStationNodeQueuesThereAndTakesAPlace()
        {
            using var city = new CityWorld();
            CityWorld.Add<PedestrianInitializer>("Pedestrians", p =>
            {
                // No pedestrians are spawned automatically, so the query below finds only the one
                // spawned by hand.
                p.MinPedestrianCount = 0;
                p.TrafficPublicSupport = true;
            });
            var spawn = CityWorld.Add<PedestrianSpawnService>("Pedestrian Spawn Service");
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            RoadScene.Build().generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);
            var manager = city.EntityManager;
            var nodes = manager.CreateEntityQuery(typeof(NodeSettingsComponent)).ToEntityArray(Allocator.Temp).ToArray();

            foreach (var node in nodes)
            {
                var settings = manager.GetComponentData<NodeSettingsComponent>(node);
                settings.NodeType = PedestrianNodeType.PublicTraffic;
                manager.SetComponentData(node, settings);
                // Four places out of four are free, so taking one shows as CurrentCount dropping
                // from 4 to 3.
                manager.SetComponentData(node, new NodeCapacityComponent { MaxAvailableCount = 4, CurrentCount = 4 });
                manager.AddComponentData(node, new NodeIdleComponent { MinIdleTime = 30, MaxIdleTime = 30 });
                manager.AddBuffer<WaitQueueElement>(node);
            }

            // The pedestrian is spawned at a node that has connections, so it has somewhere to
            // walk.
            spawn.Spawn(nodes.First(n => manager.GetBuffer<NodeConnectionDataElement>(n).Length > 0));
            city.Frames(2);
            var pedestrian = manager.CreateEntityQuery(typeof(PedestrianMovementSettings)).ToEntityArray(Allocator.Temp).Single();

            // Waits up to 1200 frames for the pedestrian to be linked to a station's wait queue.
            for (int i = 0; i < 1200 && !manager.HasComponent<WaitQueueLinkedComponent>(pedestrian); i++)
            {
                city.Frames(1);
            }

            var station = manager.GetComponentData<WaitQueueLinkedComponent>(pedestrian).NodeEntity;
            Assert.Equal(pedestrian, manager.GetBuffer<WaitQueueElement>(station).AsNativeArray().ToArray().Single().PedestrianEntity);
            Assert.Equal(3, manager.GetComponentData<NodeCapacityComponent>(station).CurrentCount);
            // One second later the pedestrian is idling with the station as its destination, well
            // inside the 30 s idle time.
            city.Frames(60);
            Assert.Equal(ActionState.Idle, manager.GetComponentData<StateComponent>(pedestrian).ActionState);
            Assert.Equal(station, manager.GetComponentData<DestinationComponent>(pedestrian).DestinationNode);
        }
    }
}
