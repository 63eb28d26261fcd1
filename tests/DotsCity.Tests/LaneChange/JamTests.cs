/*
 * Drives a car toward a lit crossroad, parks an idle blocker on the path after it, and checks that
 * the car is rerouted there. The test picks a long approach path whose connected node has a light
 * entity. It spawns the car 30 m before the end of that path, reads the next path the car has
 * chosen, and puts the blocker 1 m into the first path connected to that crossing. It then times
 * how long the blocker holds the car at the light node, and expects the car to take a neighbour
 * path of the crossing once the 1 s stuck time has passed.
 */
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Unity.Entities;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.LaneChange.LaneChangeTests;
using static DotsCity.Tests.Traffic.TrafficTests;

namespace DotsCity.Tests.LaneChange
{
    public class JamTests
    {
        /// <summary>
        /// Copies a read-only native array into a managed array so that Assert.Contains can search
        /// it.
        /// </summary>
        private static int[] Of(Unity.Collections.NativeArray<int>.ReadOnly paths) => Enumerable.Range(0, paths.Length).Select(i => paths[i]).ToArray();

        [Fact]
        public void ACarHeldInALitCrossroadPastTheStuckTimeTakesAnotherPathThere()
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(-90, 0, 10), new Vector3(110, 0, 10) }, new[] { new Vector3(10, 0, -90), new Vector3(10, 0, 110) });
            using var traffic = new TrafficCity(0, road, maxSpeed: 20, configs: go => RoadScene.SetField(go.GetComponent<TrafficObstacleConfigAuthoring>(), "stuckTime", 1f));
            traffic.City.Frames(3);
            var manager = traffic.City.EntityManager;
            var graph = traffic.Graph;
            // A path over 40 m leaves room to spawn the car 30 m before its end, and the node it
            // leads to must carry a light entity.
            var approach = Enumerable.Range(0, graph.allPaths.Length).First(p => graph.GetPathData(p).PathLength > 40
                && traffic.Get<TrafficNodeComponent>(traffic.Resolver.TryToGetConnectedNode(p)).LightEntity != Entity.Null);
            var car = SpawnAt(traffic, approach, graph.GetPathData(approach).PathLength - 30);
            traffic.City.Frames(1);
            var crossing = traffic.Get<TrafficDestinationComponent>(car).NextGlobalPathIndex;
            var blocker = SpawnAt(traffic, graph.GetConnectedPaths(crossing)[0], 1);
            manager.AddIdleState(blocker, TrafficIdleState.UserCreated);
            var heldSince = -1f;

            // Runs at most 3600 frames while the car is still on the approach or crossing path.
            // heldSince falls back to -1 whenever the hold breaks, so at the end it is the start
            // of the last unbroken hold.
            for (int i = 0; i < 3600 && new[] { approach, crossing }.Contains(traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex); i++)
            {
                var held = traffic.Get<TrafficObstacleComponent>(car).ObstacleEntity == blocker && traffic.Get<TrafficObstacleComponent>(car).ObstacleType == ObstacleType.DefaultPath
                    && manager.IsComponentEnabled<TrafficAtLightNodeTag>(car);
                heldSince = held ? (heldSince < 0 ? (float)traffic.City.World.Time.ElapsedTime : heldSince) : -1;
                traffic.City.Frames(1);
            }

            var taken = traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex;
            Assert.Contains(taken, Of(graph.GetNeighbourPaths(crossing)));
            Assert.True(heldSince >= 0);
            Assert.InRange((float)traffic.City.World.Time.ElapsedTime - heldSince, 1f, 1.2f);
            // The destination must follow the newly taken path rather than the blocked crossing.
            Assert.Equal(traffic.Resolver.TryToGetConnectedNode(taken), traffic.Get<TrafficDestinationComponent>(car).DestinationNode);

            for (int i = 0; i < 1800 && traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex == taken; i++)
            {
                traffic.City.Frames(1);
            }

            Assert.Contains(traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex, Of(graph.GetConnectedPaths(taken)));
        }
    }
}
