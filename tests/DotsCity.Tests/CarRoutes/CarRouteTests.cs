/*
 * Sends traffic cars and pedestrians along fixed routes to chosen targets. RouteCity wraps
 * TrafficTests.TrafficCity on two crossing roads, adds the lane-change config and a lane count,
 * and places the custom path service with an agent limit. Every status the service reports is
 * recorded in order, and a Found route is started at once from inside the status handler. The
 * tests cover route following, unreachable targets and queuing, removing a route and the
 * best-target search on a small graph. A last test runs the command-line Player and checks its
 * log.
 */
using System.Collections.Generic;
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using DotsCity.Tests.Traffic;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using GraphView = global::DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin.GraphView;

namespace DotsCity.Tests.CarRoutes
{
    public class CarRouteTests
    {
        /// <summary>A four-way crossroad at (10, 0, 10) with four dead ends, lanes each way, cars, and the custom path service in the scene.</summary>
        private sealed class RouteCity : System.IDisposable
        {
            public readonly TrafficTests.TrafficCity Traffic;
            public readonly TrafficCustomPathService Service;
            /// <summary>
            /// Every status reported by the service, in the order it arrived, paired with its car.
            /// </summary>
            public readonly List<(Entity, PathStatus)> Statuses = new List<(Entity, PathStatus)>();

            public RouteCity(int cars, int agentLimit = 50, int lanes = 1)
            {
                var roads = RoadGenerationTests.Roads(new[] { new Vector3(-90, 0, 10), new Vector3(110, 0, 10) }, new[] { new Vector3(10, 0, -90), new Vector3(10, 0, 110) });
                Traffic = new TrafficTests.TrafficCity(cars, roads, configs: go => go.AddComponent<TrafficChangeLaneConfigAuthoring>(),
                    generatorSetup: g => RoadScene.SetField(g, "laneCount", lanes));
                Service = CityWorld.Add<TrafficCustomPathService>("Traffic Custom Path Service", s => RoadScene.SetField(s, "limitAgentCount", agentLimit));
                // The handler is attached before any frame runs, so no status is missed. Calling
                // StartPath on Found is what moves a route on to OnTheWay.
                Service.OnStatusUpdated += (entity, status) =>
                {
                    Statuses.Add((entity, status));
                    if (status == PathStatus.Found) Service.StartPath(entity);
                };
                Traffic.City.Frames(3);
            }

            /// <summary>
            /// The statuses reported for one car, oldest first.
            /// </summary>
            public PathStatus[] Of(Entity car) => Statuses.Where(s => s.Item1 == car).Select(s => s.Item2).ToArray();

            public void Dispose() => Traffic.Dispose();
        }

        [Fact]
        public void ACarSentToARoadPointFollowsItsRouteNodeByNodeAndReportsEachStatus()
        {
            using var city = new RouteCity(1, lanes: 2);
            var car = city.Traffic.Cars.Single();
            Assert.Equal(0, city.Traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex);

            // The outer northbound lane: the car turns into the inner one and changes lanes.
            city.Service.SetFollowPath(car, new float3(17, 0, 90));
            city.Traffic.City.Frames(3);
            var route = city.Service.GetPathBuffer(car).AsNativeArray().ToArray();
            Assert.Single(route, n => n.IsChangeLaneNode);
            var driven = new List<int>();
            // Records each new path index the car enters, in order, until the route completes or
            // 2000 frames pass.
            for (int i = 0; i < 2000 && city.Service.GetStatus(car) != PathStatus.Complete; i++)
            {
                var path = city.Traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex;
                if (driven.LastOrDefault(-1) != path) driven.Add(path);
                city.Traffic.City.Frames(1);
            }

            // Thirty more frames let the car come to a stop at the end point.
            city.Traffic.City.Frames(30);
            Assert.Equal(new[] { PathStatus.Found, PathStatus.OnTheWay, PathStatus.NearlyCompleted, PathStatus.Complete }, city.Of(car));
            // The last route node is the end point, so the driven paths must match the keys of all
            // the nodes before it.
            Assert.Equal(route.Take(route.Length - 1).Select(n => n.PathKey), driven);
            // The requested point (17, 0, 90) resolves to the route end (16, 0, 90).
            Assert.Equal(new float3(16, 0, 90), route.Last().Position);
            Assert.True(math.distance(city.Traffic.Get<LocalTransform>(car).Position, new float3(16, 0, 90)) < 2);
            Assert.Equal(0, city.Traffic.Get<Rentanix.DotsCity.Simulation.Car.SpeedComponent>(car).Value);
        }

        [Fact]
        public void AnUnreachableTargetIsNotFoundAndRequestsBeyondTheAgentLimitWaitTheirTurn()
        {
            using var city = new RouteCity(2, agentLimit: 1);
            var cars = city.Traffic.Cars.OrderBy(c => c.Index).ToArray();

            // No lane ends at the node where the lane from the west dead end starts. Both requests
            // come in the same frame; the second waits for a later one.
            var deadEnd = city.Traffic.Resolver.TryToGetSourceNode(0);
            city.Service.SetFollowPath(cars[0], deadEnd);
            city.Service.SetFollowPath(cars[1], deadEnd);
            // After two frames only the first car has an answer, and the second is answered within
            // four more frames.
            city.Traffic.City.Frames(2);
            Assert.Equal(new[] { PathStatus.NotFound }, city.Of(cars[0]));
            Assert.Empty(city.Of(cars[1]));
            city.Traffic.City.Frames(4);

            Assert.Equal(new[] { PathStatus.NotFound }, city.Of(cars[1]));
            // A NotFound request leaves an empty path buffer.
            Assert.Equal(0, city.Service.GetPathBuffer(cars[1]).Length);
        }

        [Fact]
        public void ACarSwitchesToItsRouteAndBackToFreeDrivingWhenTheRouteIsRemoved()
        {
            using var city = new RouteCity(1);
            var car = city.Traffic.Cars.Single();
            var entityManager = city.Traffic.City.EntityManager;

            city.Service.SetFollowPath(car, new float3(13, 0, 90));
            // Once the route is OnTheWay, the car has TrafficDefaultTag disabled and
            // TrafficFixedRouteTag enabled.
            RoadGenerationTests.FramesUntil(city.Traffic.City, () => city.Service.GetStatus(car) == PathStatus.OnTheWay);
            Assert.True(city.Service.IsFollowingPath(car));
            Assert.False(entityManager.IsComponentEnabled<TrafficDefaultTag>(car));
            Assert.True(entityManager.IsComponentEnabled<TrafficFixedRouteTag>(car));

            Assert.True(city.Service.RemoveFollowPath(car));
            city.Traffic.City.Frames(1);

            Assert.False(city.Service.EntityHasRouteComponent(car));
            Assert.False(entityManager.HasComponent<TrafficFixedRouteComponent>(car));
            Assert.True(entityManager.IsComponentEnabled<TrafficDefaultTag>(car));
            // A second remove returns false because there is no route left to remove.
            Assert.False(city.Service.RemoveFollowPath(car));
            RoadGenerationTests.FramesUntil(city.Traffic.City, () => city.Traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex != 0);
            // Back in free driving, the car leaves path 0 for one of paths 17, 18 or 19.
            Assert.Contains(city.Traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex, new[] { 17, 18, 19 });
        }

        [Fact]
        public void TheCheapestReachableOfSeveralTargetsIsFound()
        {
            // 0 -> 1 (10) -> 3 (10), 0 -> 2 (5) -> 3 (30), 4 unreachable.
            var view = new GraphView
            {
                Offsets = new NativeArray<int>(new[] { 0, 2, 3, 4, 4, 4 }, Allocator.Persistent),
                Adj = new NativeArray<int>(new[] { 1, 2, 3, 3 }, Allocator.Persistent),
                EdgeWeights = new NativeArray<float>(new[] { 10f, 5f, 10f, 30f }, Allocator.Persistent),
                SegLen = new NativeArray<float>(5, Allocator.Persistent),
                NodeCount = 5,
            };
            var targets = new NativeBitArray(5, Allocator.Persistent);
            targets.Set(3, true);
            targets.Set(4, true);
            var cache = default(PathCostCache);

            // Node 3 costs 10 + 10 = 20 through node 1 against 5 + 30 = 35 through node 2. Node 4
            // is unreachable, so the answer is (3, 20).
            Assert.True(StaticPathfinderUtility.TryGetBestToAnyTarget(0, in targets, in view, in cache, out var best, out var cost, Allocator.Temp));
            Assert.Equal((3, 20f), (best, cost));
            // With a limit of 15, below 20, no target qualifies, and best comes back as -1.
            Assert.False(StaticPathfinderUtility.TryGetBestToAnyTarget(0, in targets, in view, in cache, out best, out _, Allocator.Temp, 15f));
            Assert.Equal(-1, best);

            // Node 2 is now a target reachable for 5, but it is given a minEnd entry of 100, and
            // the overload still returns node 3 at 20.
            targets.Set(2, true);
            int target = 0;
            float distance = 0;
            var minEnd = new NativeArray<float>(new[] { 0f, 0f, 100f, 0f, 0f }, Allocator.Persistent);
            Assert.True(StaticPathfinderUtility.TryGetBestToAnyTarget(0, ref targets, ref view, ref cache, minEnd, 0f, ref target, ref distance, Allocator.Temp));
            Assert.Equal((3, 20f), (target, distance));
            view.Dispose();
            targets.Dispose();
            minEnd.Dispose();
        }

        [Fact]
        public void PlayerSendsTheFirstCarAlongItsRouteAndClicksSendACarOrAPedestrianWithItsPathDrawn()
        {
            // A temporary roads file with the same two crossing roads, one per line.
            var file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(file, "0 -90,0,10 110,0,10\n0 10,0,-90 10,0,110\n");

            // Runs a fresh Player for 130 frames on the roads file plus the given arguments and
            // returns everything it logged.
            string Run(params string[] args)
            {
                var output = new System.IO.StringWriter();
                using var player = new CityPlayer(output);
                var options = PlayerOptions.Parse(new[] { "--frames", "130", "--roads", file }.Concat(args).ToArray());
                player.Start(options);
                player.Run(options.Frames, options.FrameTime);
                return output.ToString();
            }

            var route = Run("--traffic", "2", "--car-route", "13,0,90");
            Assert.Matches(@"\[frame 3\] car \d+ sent to the road point nearest \(13.00, 0.00, 90.00\)", route);
            // The route runs from path 0 onto turning path 17 and then path 6, ending at (12, 0,
            // 90).
            Assert.Contains("route: path 0 from (-90.00, 0.00, 8.00) -> path 17 from (2.94, 0.00, 8.00) -> path 6 from (12.00, 0.00, 17.06) -> end (12.00, 0.00, 90.00)", route);
            Assert.Matches(@"car \d+ route: OnTheWay", route);
            // Parse returns null for these arguments, which give --car-route without --traffic.
            Assert.Null(PlayerOptions.Parse(new[] { "--roads", file, "--car-route", "1,2,3" }));

            // Each click is a frame number and a target, either a kind of object or a point.
            var cars = Run("--traffic", "2", "--select", "traffic", "--click", "60:car", "--click", "90:13,0,90", "--click", "120:car");
            Assert.Matches(@"\[frame 60\] selected car \d+, bounding box shown in RGBA\(0.000, 1.000, 0.000", cars);
            Assert.Matches(@"\[frame 91\] car \d+ route: Found", cars);
            // The drawn path line follows the route points lifted to y = 1.
            Assert.Contains("path line drawn (RGBA(0.000, 1.000, 0.000, 1.000)): (-90.00, 1.00, 8.00) -> (2.94, 1.00, 8.00) -> (12.00, 1.00, 17.06) -> (12.00, 1.00, 90.00)", cars);
            // The click on a car at frame 120 ends with nothing selected.
            Assert.Contains("[frame 120] nothing selected", cars);

            var pedestrians = Run("--pedestrians", "1", "--select", "pedestrians", "--click", "60:pedestrian", "--click", "100:14.28,0,38.22");
            Assert.Matches(@"\[frame 61\] selected pedestrian \d+, circle shown in .*, \d+ node buttons shown", pedestrians);
            Assert.Matches(@"\[frame 101\] pedestrian \d+ route: Found", pedestrians);
            // The pedestrian's drawn route ends at (15, 0, 37.72) raised to y = 1, not at the
            // clicked point.
            Assert.Matches(@"path line drawn .*-> \(15.00, 1.00, 37.72\)", pedestrians);
            System.IO.File.Delete(file);
        }
    }
}
