/*
 * Checks how traffic cars spawn, follow paths, keep speed limits, queue and obey lights, on a
 * generated road network. TrafficCity builds each test's world in a fixed order: the traffic
 * initializer, pedestrians if asked for, the bootstrap, and then the sub scene with
 * TrafficSettings built from the arguments. Only after that are the roads generated from raw path
 * data. Its accessors query the EntityManager on every call, so they always reflect the current
 * frame, and each test advances frames and compares car components with the path graph and the
 * resolver.
 */
using System.Collections.Generic;
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.CityEditor.Utils;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Initialization;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Traffic
{
    public class TrafficTests
    {
        /// <summary>A city with these roads, its traffic settings in the sub scene and the traffic initializer.</summary>
        internal sealed class TrafficCity : System.IDisposable
        {
            public readonly CityWorld City = new CityWorld();
            public readonly RuntimeRoadManagerCustom Manager;
            public readonly List<RuntimeSegmentCustom> Segments;

            /// <summary>
            /// Defaults are 20 m between spawned cars and a top car speed of 60. configs runs last
            /// on the settings GameObject so a test can add more authoring to it, and
            /// generatorSetup is passed on to the road scene builder.
            /// </summary>
            public TrafficCity(int cars, List<RoadSceneUtils.RawPathData> roads, float spawnDistance = 20, float maxSpeed = 60, System.Action<GameObject> configs = null, bool pedestrians = false, System.Action<RuntimeRawSceneManager> generatorSetup = null)
            {
                CityWorld.Add<TrafficInitializer>("Traffic Initializer");
                if (pedestrians) CityWorld.Add<PedestrianInitializer>("Pedestrian Initializer", p => p.MinPedestrianCount = 2);
                CityWorld.Add<SceneBootstrapBase>("Bootstrap");
                CityWorld.Add<SubScene>("EntitySubScene", subScene =>
                {
                    var settings = new GameObject("Traffic Settings").AddComponent<TrafficSettings>();
                    settings.transform.SetParent(subScene.Content, false);
                    settings.TrafficSpawnerConfig = ScriptableObject.CreateInstance<TrafficSpawnerConfig>();
                    settings.TrafficSpawnerConfig.MaxCarsCount = cars;
                    settings.TrafficSpawnerConfig.MinSpawnCarDistance = spawnDistance;
                    settings.TrafficSettingsConfig = ScriptableObject.CreateInstance<TrafficSettingsConfig>();
                    settings.TrafficSettingsConfig.MaxCarSpeed = maxSpeed;
                    settings.gameObject.AddComponent<TrafficObstacleConfigAuthoring>();
                    settings.gameObject.AddComponent<TrafficDestinationConfigAuthoring>();
                    configs?.Invoke(settings.gameObject);
                });
                // Roads are created after the sub scene and initializers have been registered.
                var (generator, manager) = RoadScene.Build(generatorSetup);
                Manager = manager;
                Segments = generator.CreateRoads(roads);
            }

            /// <summary>
            /// Queried fresh on each call, so the array shows the cars that have TrafficTag at that
            /// moment.
            /// </summary>
            public Entity[] Cars => City.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficTag>()).ToEntityArray(Allocator.Temp).ToArray();

            public T Get<T>(Entity car) where T : unmanaged, IComponentData => City.EntityManager.GetComponentData<T>(car);

            public PathGraphSystem.Singleton Graph => City.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<PathGraphSystem.Singleton>()).GetSingleton<PathGraphSystem.Singleton>();

            public TrafficNodeResolverSystem.RuntimePathDataRef Resolver => City.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficNodeResolverSystem.RuntimePathDataRef>()).GetSingleton<TrafficNodeResolverSystem.RuntimePathDataRef>();

            /// <summary>The light of the lane node ending the car's path, None without one.</summary>
            public LightState LightAhead(Entity car)
            {
                // Follows the car's destination node to that node's light entity; a node with no
                // light returns LightState.None.
                var light = Get<TrafficNodeComponent>(Get<TrafficDestinationComponent>(car).DestinationNode).LightEntity;
                return light == Entity.Null ? LightState.None : Get<LightHandlerComponent>(light).State;
            }

            public void Dispose() => City.Dispose();
        }

        [Fact]
        public void CarsAreSpawnedOnTheRoadLanesAndDriveAlongThem()
        {
            using var traffic = new TrafficCity(6, RoadGenerationTests.City());
            traffic.City.Frames(3);

            var cars = traffic.Cars;
            Assert.Equal(6, cars.Length);
            var graph = traffic.Graph;
            var start = cars.ToDictionary(c => c, c => traffic.Get<LocalTransform>(c).Position);
            // Right after spawning, each car must sit within 0.01 m of the closest point on its
            // own current path.
            Assert.All(cars, c => Assert.True(math.distance(graph.GetClosestPoint(traffic.Get<TrafficPathComponent>(c).CurrentGlobalPathIndex, start[c]), start[c]) < 0.01f));

            traffic.City.Frames(60);

            Assert.All(cars, c => Assert.True(math.distance(traffic.Get<LocalTransform>(c).Position, start[c]) > 1));
            Assert.All(cars, c => Assert.True(traffic.Get<SpeedComponent>(c).Value > 0));
        }

        [Fact]
        public void CarsOfARemovedRoadGoBackToThePoolAndTheSpawnerTakesThemOutAgain()
        {
            // With pedestrians: the next-path map the road manager clears on removal waits for
            // their spawn settings.
            using var traffic = new TrafficCity(4, RoadGenerationTests.City(), pedestrians: true);
            traffic.City.Frames(3);
            // The west segment is the one whose first node is at (-90, 0, 10), where the road
            // along x begins.
            var west = traffic.Segments.Single(s => s.GetNode(0).Position == new Vector3(-90, 0, 10));
            var onWest = traffic.Cars.Where(c => west.TakenPaths.Contains(traffic.Get<TrafficPathComponent>(c).CurrentGlobalPathIndex)).ToArray();
            Assert.NotEmpty(onWest);

            traffic.Manager.RemoveSegment(west);
            // The position is read one frame after removal, when the car should already be pooled.
            // The check 30 frames later then shows that a pooled car is not moved.
            traffic.City.Frames(1);
            var position = traffic.Get<LocalTransform>(onWest[0]).Position;
            traffic.City.Frames(30);

            Assert.All(onWest, c => Assert.True(traffic.City.EntityManager.IsComponentEnabled<PooledEventTag>(c)));
            Assert.Equal(position, traffic.Get<LocalTransform>(onWest[0]).Position);
            var graph = traffic.Graph;
            // The new spawn goes onto a path still in use by a car that was not on the removed
            // road, so the path is known to exist.
            var path = traffic.Get<TrafficPathComponent>(traffic.Cars.Except(onWest).First()).CurrentGlobalPathIndex;
            // Spawns at the path's start toward waypoint 1, with the source node taken from the
            // resolver. The returned car must be one of the pooled cars, taken back out.
            var car = traffic.City.World.GetExistingSystemManaged<TrafficSpawnerSystem>().Spawn(new TrafficSpawnParams
            {
                NodeEntity = traffic.Resolver.TryToGetSourceNode(path),
                GlobalPathIndex = path,
                Position = graph.GetStartPosition(path),
                Rotation = quaternion.identity,
                TargetWaypointIndex = 1,
            }, false);
            traffic.City.Frames(60);

            Assert.Contains(car, onWest);
            Assert.False(traffic.City.EntityManager.IsComponentEnabled<PooledEventTag>(car));
            Assert.Equal(path, traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex);
            // After 60 frames the reused car must have moved more than 0.5 m along its new path.
            Assert.True(math.distance(graph.GetStartPosition(path), traffic.Get<LocalTransform>(car).Position) > 0.5f);
        }

        [Fact]
        public void AtThePathEndACarTakesThePathItChoseAmongThoseLeavingTheNode()
        {
            using var traffic = new TrafficCity(1, RoadGenerationTests.City());
            traffic.City.Frames(3);
            var car = traffic.Cars.Single();
            var first = traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex;
            var chosen = traffic.Get<TrafficDestinationComponent>(car).NextGlobalPathIndex;
            var connected = traffic.Graph.GetConnectedPaths(first);
            // The chosen next path must be one of the paths connected to the end of the first
            // path.
            Assert.Contains(chosen, Enumerable.Range(0, connected.Length).Select(i => connected[i]));

            RoadGenerationTests.FramesUntil(traffic.City, () => traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex != first);

            Assert.Equal(chosen, traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex);
            // The resolver maps the new path to its source and end nodes, and these must have
            // become the car's current and destination nodes.
            Assert.True(traffic.Resolver.TryGetValue(chosen, out var source, out var end));
            Assert.Equal(source, traffic.Get<TrafficDestinationComponent>(car).CurrentNode);
            Assert.Equal(end, traffic.Get<TrafficDestinationComponent>(car).DestinationNode);
        }

        [Fact]
        public void CarsKeepToTheLaneLimitScaledByTheirDriver()
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(400, 0, 0) });
            // A 10 limit with a maximum speed of 100 means the lane limit, not the global cap, is
            // what binds the car.
            road[0].SpeedLimit = 10;
            using var traffic = new TrafficCity(2, road, maxSpeed: 100);
            traffic.City.Frames(600);

            Assert.All(traffic.Cars, car =>
            {
                // Drivers never go under the lane limit. For example, a multiplier of 0.9 gives
                // max(10, 9) = 10, and 1.2 gives 12.
                var expected = math.max(10, 10 * traffic.Get<DriverBehaviourComponent>(car).PreferredSpeedMultiplier);
                Assert.Equal(expected, traffic.Get<SpeedComponent>(car).CurrentLimit, 3);
                Assert.InRange(traffic.Get<SpeedComponent>(car).Value, expected - 0.2f, expected + 0.2f);
            });
        }

        [Fact]
        public void EachDriverGetsAProfileRolledFromTheBehaviourConfigAndSpeedsByIt()
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(400, 0, 0) });
            road[0].SpeedLimit = 10;
            using var traffic = new TrafficCity(2, road, maxSpeed: 100, configs: go =>
            {
                // Keeps only the first behaviour and gives it a speeding rate between 1.2 and 1.3,
                // so every car rolls from that single range.
                var container = ScriptableObject.CreateInstance<TrafficBehaviorConfigContainer>();
                container.UseRandomBehavior = true;
                container.Behaviors.RemoveRange(1, container.Behaviors.Count - 1);
                container.Behaviors[0].SpeedingRate = new Vector2(1.2f, 1.3f);
                RoadScene.SetField(go.AddComponent<TrafficBehaviorConfigAuthoring>(), "trafficBehaviorConfig", container);
            });
            traffic.City.Frames(10);

            Assert.All(traffic.Cars, car =>
            {
                // A disabled init tag shows the profile has already been rolled and applied to the
                // car.
                Assert.False(traffic.City.EntityManager.IsComponentEnabled<TrafficBehaviorInitTag>(car));
                var rate = traffic.Get<TrafficBehaviorComponent>(car).SpeedingRate;
                Assert.InRange(rate, 1.2f, 1.3f);
                // For example, a rate of 1.25 and a multiplier of 0.9 give max(12.5, 11.25) =
                // 12.5, and a multiplier of 1.1 gives 13.75.
                var expected = math.max(10 * rate, 10 * rate * traffic.Get<DriverBehaviourComponent>(car).PreferredSpeedMultiplier);
                Assert.Equal(expected, traffic.Get<SpeedComponent>(car).CurrentLimit, 3);
            });
        }

        [Fact]
        public void ACarStopsBehindTheCarAheadWhichSlowsDownToStopAtADeadEnd()
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(100, 0, 0) });
            using var traffic = new TrafficCity(4, road);
            traffic.City.Frames(3);
            // Cars are grouped by current path, and the first group is taken as one lane. Single
            // below needs exactly two cars in it.
            var lane = traffic.Cars.GroupBy(c => traffic.Get<TrafficPathComponent>(c).CurrentGlobalPathIndex).First().ToArray();
            // The front car is the one nearest its path end, that is, nearest the dead end.
            var front = lane.OrderBy(c => traffic.Get<TrafficDestinationComponent>(c).DistanceToEndOfPath).First();
            var back = lane.Single(c => c != front);

            RoadGenerationTests.FramesUntil(traffic.City, () => traffic.City.EntityManager.IsComponentEnabled<TrafficIdleTag>(front));
            // When the front car turns idle it is already slow, under 2.
            Assert.InRange(traffic.Get<SpeedComponent>(front).Value, 0, 2);
            traffic.City.Frames(600);

            Assert.Equal(TrafficIdleState.NoTarget, traffic.Get<TrafficStateComponent>(front).TrafficIdleState);
            Assert.Equal(0, traffic.Get<SpeedComponent>(back).Value);
            Assert.Equal(front, traffic.Get<TrafficObstacleComponent>(back).ObstacleEntity);
            var gap = math.distance(traffic.Get<LocalTransform>(front).Position, traffic.Get<LocalTransform>(back).Position);
            // After 600 frames the back car has stopped with the front car as its obstacle, 6 m to
            // 8 m away, centre to centre.
            Assert.InRange(gap, 6, 8);
        }

        [Fact]
        public void ACarSignalsItsTurnWaitsAtTheLineWithBrakeLightsWhileItsLightIsRedAndGoesOnGreen()
        {
            using var traffic = new TrafficCity(1, RoadGenerationTests.City());
            traffic.City.Frames(3);
            var car = traffic.Cars.Single();
            var first = traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex;
            Assert.NotEqual(LightState.None, traffic.LightAhead(car));
            // Heading east, the right turn ends to the south (-z) of the path end.
            var next = traffic.Get<TrafficDestinationComponent>(car).NextGlobalPathIndex;
            // The sign of the z difference between the two path ends tells the turn direction. A
            // difference beyond 3 m either way sets a blinker, and anything in between means no
            // blinker.
            var side = traffic.Graph.GetEndPosition(next).z - traffic.Graph.GetEndPosition(first).z;
            var blinker = side < -3 ? BlinkerState.Right : side > 3 ? BlinkerState.Left : BlinkerState.None;
            Assert.Equal(blinker, traffic.Get<VehicleLightComponent>(car).BlinkerState);
            var waitedAtRed = false;
            var lightWhenCrossing = LightState.None;

            // Runs for at most 3600 frames, and ends as soon as the car leaves its first path.
            for (int i = 0; i < 3600 && traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex == first; i++)
            {
                // The light is read before the frame runs. That way, on the frame the car changes
                // path, lightWhenCrossing holds the light it crossed on.
                var light = traffic.LightAhead(car);
                traffic.City.Frames(1);
                var distance = traffic.Get<TrafficDestinationComponent>(car).DistanceToEndOfPath;
                lightWhenCrossing = light;

                // A stop while still on the first path has to be at the line: never on green,
                // within 1.5 m of the path end, and with brake lights on.
                if (traffic.Get<SpeedComponent>(car).Value == 0 && traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex == first)
                {
                    Assert.NotEqual(LightState.Green, light);
                    Assert.InRange(distance, 0.01f, 1.5f);
                    waitedAtRed |= light == LightState.Red;
                    Assert.True(traffic.Get<VehicleLightComponent>(car).Braking);
                }
            }

            // The car must have waited at least once on red, not only on a light that was neither
            // red nor green.
            Assert.True(waitedAtRed);
            Assert.NotEqual(first, traffic.Get<TrafficPathComponent>(car).CurrentGlobalPathIndex);
            Assert.Equal(LightState.Green, lightWhenCrossing);
        }
    }
}
