/*
 * Exercises the pathfinding manager, which spawns game vehicles onto the traffic lanes, routes
 * them and reports their life through events. It is driven both directly on a generated city and
 * through the player's command-line runs. GameCity adds the scene objects the manager needs, logs
 * every event as text and maps vehicle ids to entities, so tests can assert on event order and
 * read car components. Most tests spawn a vehicle, advance frames at 20 per second and check
 * position, events or components; the player tests search the printed output instead.
 */
using System.Collections.Generic;
using System.Linq;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.ThirdParty.DormeLin;
using Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.DormeLin
{
    public class MapPathfindingTests
    {
        /// <summary>The traffic city with the game's scene objects: the custom path service, the dispatcher, the material registry and the manager.</summary>
        private sealed class GameCity : System.IDisposable
        {
            /// <summary>
            /// The city starts with no cars, so every car here comes from a spawn request. The
            /// lane-change config is added to the config objects.
            /// </summary>
            public readonly Traffic.TrafficTests.TrafficCity Traffic = new Traffic.TrafficTests.TrafficCity(0, RoadGenerationTests.City(), configs: go => go.AddComponent<TrafficChangeLaneConfigAuthoring>());
            public readonly MapPathfindingManager Manager;
            /// <summary>
            /// Events are logged as "created 1", "nearly 1", "reached 1" and "destroyed 1", in the
            /// order they are raised.
            /// </summary>
            public readonly List<string> Events = new List<string>();
            /// <summary>
            /// Filled by the created event, so an id appears only once the manager has created its
            /// entity.
            /// </summary>
            public readonly Dictionary<int, Entity> Cars = new Dictionary<int, Entity>();
            /// <summary>
            /// The vehicle box passed to spawns. Half its size, (1, 0.75, 2.25), is the bounds
            /// extent expected once special rights end.
            /// </summary>
            public readonly Vector3 Center = new Vector3(0, 0.75f, 0), Size = new Vector3(2, 1.5f, 4.5f);

            public GameCity(bool init = true)
            {
                var service = CityWorld.Add<TrafficCustomPathService>("Traffic Custom Path Service");
                CityWorld.Add<UnityMainThreadDispatcher>("Main Thread Dispatcher");
                CityWorld.Add<MaterialRegistry>("Material Registry", registry => registry.transparentMaterial = new Material());
                Manager = CityWorld.Add<MapPathfindingManager>("Map Pathfinding Manager", m => m.trafficCustomPathService = service);
                Manager.OnVehicleEntityCreated += (entity, id) => { Cars[id] = entity; Events.Add($"created {id}"); };
                Manager.OnDestinationNearlyReached += id => Events.Add($"nearly {id}");
                Manager.OnDestinationReached += id => Events.Add($"reached {id}");
                Manager.OnVehicleEntityDestroyed += id => Events.Add($"destroyed {id}");

                // Init comes after three frames because the manager reports itself loaded only
                // after the spawner has run, as the first test shows.
                if (init)
                {
                    Traffic.City.Frames(3);
                    Manager.Init();
                }
            }

            public EntityManager EntityManager => Traffic.City.EntityManager;

            /// <summary>
            /// Creates an inactive object named after the id. The tests find it by that name and
            /// later expect it to be active.
            /// </summary>
            public Transform Vehicle(int id)
            {
                var gameObject = new GameObject($"Vehicle {id}");
                gameObject.SetActive(false);
                return gameObject.transform;
            }

            public Entity Spawn(int id, Vector3 from, Vector3 to)
            {
                // The spawn must succeed. Two frames then let the created event fire; the
                // dictionary lookup throws if it did not.
                Assert.True(Manager.SpawnVehicleAndDriveToPosition(from, to, id, Vehicle(id), Center, Size));
                Traffic.City.Frames(2);
                return Cars[id];
            }

            public void FramesUntil(System.Func<bool> done, int max = 600)
            {
                // Stops as soon as done holds, otherwise after max frames of 1/20 s each, which is
                // 30 s by default.
                for (int i = 0; i < max && !done(); i++) Traffic.City.Frames(1, 1f / 20f);
            }

            public void Dispose() => Traffic.Dispose();
        }

        [Fact]
        public void TheManagerIsLoadedOnceTheSpawnerRanAndInitFindsTheLanes()
        {
            using var game = new GameCity(init: false);
            // No frame has run yet, so the spawner hasn't run and the manager isn't loaded.
            Assert.False(game.Manager.IsLoaded);

            game.Traffic.City.Frames(3);
            Assert.True(game.Manager.IsLoaded);
            game.Manager.Init();

            Assert.True(game.Manager.TryGetNearestPathIndex(new Vector3(-50, 0, 7), out var path));
            // The nearest lane must pass within 1.5 m of the query point, while far outside the
            // city no road is found.
            Assert.True(math.distance(game.Traffic.Graph.GetClosestPoint(path, new float3(-50, 0, 7)), new float3(-50, 0, 7)) < 1.5f);
            Assert.False(game.Manager.HasRoadNearby(new Vector3(-600, 0, -600)));
        }

        [Fact]
        public void ASpawnedVehicleDrivesToItsTargetWithItsObjectFollowing()
        {
            using var game = new GameCity();
            var car = game.Spawn(1, new Vector3(-80, 0, 10), new Vector3(100, 0, 10));
            var vehicle = GameObject.Find("Vehicle 1").transform;

            // 60 frames of 1/20 s make 3 s. In that time the car must get from -80 past -70, with
            // its object within 2 m of it.
            game.Traffic.City.Frames(60, 1f / 20f);
            Assert.True(vehicle.gameObject.activeSelf);
            Assert.True(Vector3.Distance(vehicle.position, game.Traffic.Get<LocalTransform>(car).Position) < 2);
            Assert.True(game.Traffic.Get<LocalTransform>(car).Position.x > -70);

            game.FramesUntil(() => game.Events.Contains("reached 1"));
            // Exactly these three events, in this order, with nothing in between.
            Assert.Equal(new[] { "created 1", "nearly 1", "reached 1" }, game.Events);
            Assert.True(math.distance(game.Traffic.Get<LocalTransform>(car).Position, new float3(100, 0, 8)) < 10);
        }

        [Fact]
        public void AnEarlySpawnIsCreatedOnlyAtTheHandOverAtTheExit()
        {
            using var game = new GameCity();
            Assert.True(game.Manager.BeginEarlySpawn(3, new List<Vector3> { new Vector3(-80, 0, 10) }, new float3(100, 0, 10), game.Vehicle(3), game.Center, game.Size));
            game.Traffic.City.Frames(3);
            // Beginning an early spawn only reserves the vehicle, and no event is raised while it
            // waits.
            Assert.Empty(game.Events);

            // Activation at the hand-over point creates the car there, within 1 m. A second
            // activation for the same id returns false.
            Assert.True(game.Manager.TryActivateEarlySpawn(3, new Vector3(-60, 0, 8), Quaternion.identity, 5));

            Assert.Equal(new[] { "created 3" }, game.Events);
            Assert.True(math.distance(game.Traffic.Get<LocalTransform>(game.Cars[3]).Position, new float3(-60, 0, 8)) < 1);
            Assert.False(game.Manager.TryActivateEarlySpawn(3, new Vector3(-60, 0, 8), Quaternion.identity, 5));
        }

        /// <summary>What the Player prints for these roads and vehicle orders, with that many cars of the traffic.</summary>
        private static string PlayerRun(string roads, string orders, int frames, int cars)
        {
            // Both inputs are written to temporary files whose paths are passed to the player.
            var (roadsFile, ordersFile) = (System.IO.Path.GetTempFileName(), System.IO.Path.GetTempFileName());
            System.IO.File.WriteAllText(roadsFile, roads);
            System.IO.File.WriteAllText(ordersFile, orders);
            return Traffic.PlayerTrafficTests.Run("--frames", frames.ToString(), "--roads", roadsFile, "--traffic", cars.ToString(), "--vehicles", ordersFile);
        }

        [Fact]
        public void PlayersVehicleHandedOverAtItsExitDrivesThroughTheCrossroadsToItsDestination()
        {
            // The hand-over gives the car a velocity towards its first waypoint that nothing but its hull's physics would change.
            var text = PlayerRun("0 -70,0,15 110,0,15\n0 20,0,-60 20,0,100\n0 -40,0,-70 -40,0,50 50,0,80\n",
                "5 early 3 -68,0,13 20,0,90\n120 exit 3 -65,0,13 8\n", 1800, 3);

            // The exit order at frame 120 must succeed, and vehicle 3 must then reach its
            // destination within the 1800 frames.
            Assert.Contains("[frame 120] exit 3 -65,0,13 8 -> True", text);
            Assert.Contains("vehicle 3 reached its destination", text);
        }

        [Fact]
        public void PlayersMoveAndResetOfAVehicleWaitingNearItsSpawnPointRerouteItFromWhereItStands()
        {
            // Vehicle 1 waits behind vehicle 3 at the red light, 8.5 m from its spawn point, more than 5 s after the spawns.
            var text = PlayerRun("0 -20,0,15 100,0,15\n0 20,0,-50 20,0,90\n",
                "0 spawn 3 7,0,15 100,0,15\n0 spawn 1 -3.5,0,15 100,0,15\n420 reset\n480 move 1 100,0,15\n", 1200, 1);
            // Pulls the x and z of each position reported for vehicle 1 and keeps them as a
            // Vector2 (x, z).
            var places = System.Text.RegularExpressions.Regex.Matches(text, @"vehicle 1: at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)")
                .Select(m => new Vector2(float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value))).ToArray();

            Assert.Contains("[frame 480] move 1 100,0,15 -> True", text);
            // z stays within 0.5 m of 13 throughout, so the car never leaves its lane.
            Assert.All(places, place => Assert.Equal(13, place.y, 0.5f));
            // Each place is paired with the one before it, so x never goes back. The car is
            // rerouted from where it stands, not from its spawn point.
            Assert.All(places.Skip(1).Zip(places), pair => Assert.True(pair.First.x >= pair.Second.x));
            // It ends past the crossroads at x = 20.
            Assert.True(places.Last().x > 20);
        }

        [Fact]
        public void AMovedVehicleTakesItsNewRoute()
        {
            using var game = new GameCity();
            var car = game.Spawn(1, new Vector3(-80, 0, 10), new Vector3(100, 0, 10));
            game.Traffic.City.Frames(10, 1f / 20f);

            // After 10 frames the car is redirected to (10, 0, 100), and it should come to rest
            // within 10 m of (8, 0, 100).
            Assert.True(game.Manager.MoveVehicle(1, new float3(10, 0, 100)));
            game.FramesUntil(() => game.Events.Contains("reached 1"));

            Assert.Contains("reached 1", game.Events);
            Assert.True(math.distance(game.Traffic.Get<LocalTransform>(car).Position, new float3(8, 0, 100)) < 10);
        }

        [Fact]
        public void ReachabilityFollowsTheDirectionOfTheLanes()
        {
            using var game = new GameCity();

            // Lanes are one-way, so reachability depends on direction: a target 350 m out is not
            // reachable even though (10, 0, 100) is.
            Assert.True(game.Manager.CanBeReached(new float3(-80, 0, 10), new float3(10, 0, 100)));
            Assert.False(game.Manager.CanBeReached(new float3(-80, 0, 10), new float3(350, 0, 1)));
            var reachability = game.Manager.GetRoadNetworkReachability(new Vector3(-60, 0, 8));
            // TotalNodes equals the number of lane paths in the graph.
            Assert.Equal(game.Traffic.Graph.allPaths.Length, reachability.TotalNodes);
            Assert.True(reachability.ReachableFromHere > reachability.CanReachHere);
            // Both counts agree with the sizes of the index lists the manager returns for each
            // direction.
            Assert.Equal(reachability.ReachableFromHere, game.Manager.GetForwardReachableIndices(new Vector3(-60, 0, 8)).Count);
            Assert.Equal(reachability.CanReachHere, game.Manager.GetBackwardReachableIndices(new Vector3(-60, 0, 8)).Count);
        }

        [Fact]
        public void AStoppedVehicleWaitsAndADestroyedOneGoesBackToThePool()
        {
            using var game = new GameCity();
            var car = game.Spawn(1, new Vector3(-80, 0, 10), new Vector3(100, 0, 10));
            game.Traffic.City.Frames(20, 1f / 20f);

            // After stopping, the position is unchanged over 20 frames. After continuing, the
            // speed is above zero.
            game.Manager.StopVehicle(car);
            var stopped = game.Manager.GetVehiclePosition(1);
            game.Traffic.City.Frames(20, 1f / 20f);
            Assert.Equal(stopped, game.Manager.GetVehiclePosition(1));
            game.Manager.ContinueStoppedVehicle(car);
            game.Traffic.City.Frames(20, 1f / 20f);
            Assert.True(game.Manager.GetVehicleSpeedKmh(1) > 0);

            // Destroying the vehicle raises the destroyed event and returns the car to the pool,
            // and the next spawn reuses that same entity.
            game.Manager.DestroyVehicle(1);
            game.Traffic.City.Frames(2);
            Assert.Contains("destroyed 1", game.Events);
            Assert.True(game.EntityManager.IsComponentEnabled<PooledEventTag>(car));
            Assert.Equal(car, game.Spawn(2, new Vector3(10, 0, -80), new Vector3(10, 0, 100)));
        }

        [Fact]
        public void AVehicleDestroyedWhileItsSpawnIsPendingIsNeverCreatedAndItsCarGoesBackToThePool()
        {
            using var game = new GameCity();
            Assert.True(game.Manager.SpawnVehicleAndDriveToPosition(new Vector3(-80, 0, 10), new Vector3(100, 0, 10), 1, game.Vehicle(1), game.Center, game.Size));
            // The spawn call takes a car at once, so it is the only car before any frame has run.
            var car = Assert.Single(game.Traffic.Cars);

            // The vehicle is destroyed before the frames that would raise its created event.
            game.Manager.DestroyVehicle(1);
            game.Traffic.City.Frames(3);

            Assert.DoesNotContain("created 1", game.Events);
            Assert.False(game.Manager.IsVehicleOnMapOrIsSpawningOnMap(1));
            Assert.True(game.EntityManager.IsComponentEnabled<PooledEventTag>(car));
        }

        [Fact]
        public void SpecialDrivingRightsSpeedUpAndSwitchCollisionOffUntilTakenBack()
        {
            using var game = new GameCity();
            var car = game.Spawn(1, new Vector3(-80, 0, 10), new Vector3(100, 0, 10));

            // Special rights raise the preferred speed multiplier to 2, drop the bounds and make
            // the car ignore obstacles.
            game.Manager.EnableSpecialDrivingRights(1);
            game.Traffic.City.Frames(2);
            Assert.Equal(2f, game.Traffic.Get<DriverBehaviourComponent>(car).PreferredSpeedMultiplier);
            Assert.False(game.EntityManager.HasComponent<BoundsComponent>(car));
            Assert.Equal(IgnoreType.Obstacle, game.Traffic.Get<TrafficObstacleComponent>(car).IgnoreType);

            // Taking the rights back restores the 1.4 multiplier, bounds whose extents are half
            // the vehicle size, and IgnoreType.None.
            game.Manager.DisableSpecialDrivingRights(1);
            game.Traffic.City.Frames(2);
            Assert.Equal(1.4f, game.Traffic.Get<DriverBehaviourComponent>(car).PreferredSpeedMultiplier);
            Assert.Equal(game.Size / 2, game.Traffic.Get<BoundsComponent>(car).Extents);
            Assert.Equal(IgnoreType.None, game.Traffic.Get<TrafficObstacleComponent>(car).IgnoreType);
        }

        [Fact]
        public void AShownRouteIsDrawnAsALineUntilHidden()
        {
            using var game = new GameCity();
            var car = game.Spawn(1, new Vector3(-80, 0, 10), new Vector3(100, 0, 10));
            game.Traffic.City.Frames(5);

            game.Manager.ShowPath(1);
            game.Traffic.City.Frames(3);
            // The line renderer's object is named after the car entity's index and version.
            var line = GameObject.Find($"SelectedPathRenderer_{car.Index}_{car.Version}").GetComponent<LineRenderer>();
            Assert.True(line.enabled);
            Assert.True(line.positionCount >= 2);

            game.Manager.HidePath(1);
            game.Traffic.City.Frames(3);
            // Hiding the path removes the renderer's object, not just disables it.
            Assert.Null(GameObject.Find($"SelectedPathRenderer_{car.Index}_{car.Version}"));
        }
    }
}
