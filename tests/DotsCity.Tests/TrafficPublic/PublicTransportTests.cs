/*
 * Builds the Player's baked public-transport scene from a temporary roads file and checks buses,
 * trams, the train and the traffic area on it. Run is the shared entry point that the other test
 * classes also use. It writes the roads, parses the options as the Player's command line would,
 * starts the player and runs it, deletes the file, and returns the live player for the caller to
 * dispose. All turns a component type into an entity array through a query. The tests then either
 * match log lines written to the output writer or read and edit entities between frames.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DotsCity.Player;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.TrafficArea;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Unity.Collections;
using Unity.Entities;
using Xunit;

namespace DotsCity.Tests.TrafficPublic
{
    public class PublicTransportTests
    {
        /// <summary>The Player's --roads FILE --baked --public scene on two crossing roads (after the file's first lines), run for frames.</summary>
        internal static CityPlayer Run(int frames, StringWriter output, string firstLines = "", params string[] options)
        {
            // GetTempFileName gives a unique file on each call.
            var file = Path.GetTempFileName();
            // The caller's first lines come before two roads: one along x at z=10 from x=-90 to
            // 110, and one along z at x=10 from z=-90 to 110. They cross at (10, 0, 10).
            File.WriteAllText(file, firstLines + "0 -90,0,10 110,0,10\n16.7 10,0,-90 10,0,110\n");
            var player = new CityPlayer(output);
            // The fixed options come first and the caller's options are appended after them.
            var parsed = PlayerOptions.Parse(new[] { "--frames", frames.ToString(), "--roads", file, "--baked", "--public" }.Concat(options).ToArray());
            player.Start(parsed);
            // Runs parsed.Frames frames, which is the frames argument, at the parsed frame time.
            player.Run(parsed.Frames, parsed.FrameTime);
            // The file is deleted only after the player has started and run.
            File.Delete(file);
            return player;
        }

        /// <summary>
        /// The query's Temp native array is copied into the managed array that is returned.
        /// </summary>
        internal static Entity[] All<T>(World world) => world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).ToEntityArray(Allocator.Temp).ToArray();

        [Fact]
        public void BusesAreSpawnedOnTheirBakedLineUpToItsCountAndFollowItNodeByNode()
        {
            var output = new StringWriter();
            // 900 frames is 15 s at the default 1/60 s frame time.
            using var player = Run(900, output);
            var manager = player.World.EntityManager;
            // Single requires exactly one route of type Bus.
            var bus = All<TrafficPublicRouteSettings>(player.World).Single(r => manager.GetComponentData<TrafficPublicRouteSettings>(r).TrafficPublicType == TrafficPublicType.Bus);
            var route = manager.GetBuffer<FixedRouteNodeElement>(bus).AsNativeArray().ToArray();

            // Out to the dead end and back on the opposite lanes: the line closes on the road.
            Assert.Equal(6, route.Length);
            // Every route node points at a baked traffic node.
            Assert.All(route, node => Assert.True(manager.HasComponent<TrafficNodeSettingsComponent>(node.TrafficNodeEntity)));
            // No path key repeats, so the six nodes lie on six different paths.
            Assert.Equal(route.Select(node => node.PathKey).Distinct().Count(), route.Length);
            // Two vehicles are counted on the bus route after 900 frames.
            Assert.Equal(2, manager.GetComponentData<TrafficPublicRouteCapacityComponent>(bus).CurrentVehicleCount);
            // The Player logged at least one bus reaching route node 2.
            Assert.Matches(new Regex(@"Bus \d+ route node 2 at"), output.ToString());
        }

        [Fact]
        public void OnAClosedRingABusATramAndTheTrainEachGoRoundTheirLineMoreThanOnceOnTheRoad()
        {
            var file = Path.GetTempFileName();
            // A closed square ring of side 120 centred on the origin, with corners at (±60, 0,
            // ±60). It is split into two roads of two sides each.
            File.WriteAllText(file, "0 -60,0,-60 60,0,-60 60,0,60\n0 60,0,60 -60,0,60 -60,0,-60\n");
            // Runs through the Player's command-line path and returns the text it wrote: 4800
            // frames, or 80 s.
            var text = Traffic.PlayerTrafficTests.Run("--frames", "4800", "--roads", file, "--baked", "--public");
            // Captures each logged vehicle's type, id, route node index and x and z position.
            var seen = Regex.Matches(text, @"(Bus|Tram|Train) (\d+) route node (\d+) at \(([-\d.]+), [-\d.]+, ([-\d.]+)\)")
                .Select(m => (type: m.Groups[1].Value, id: m.Groups[2].Value, node: int.Parse(m.Groups[3].Value), x: float.Parse(m.Groups[4].Value), z: float.Parse(m.Groups[5].Value))).ToArray();

            // Every logged position lies within 4 units of the ring's edge. For example, (60, 12)
            // gives max(|x|, |z|) = 60, which is inside 56..64.
            Assert.All(seen, v => Assert.InRange(System.Math.Max(System.Math.Abs(v.x), System.Math.Abs(v.z)), 56, 64));

            // Each type needs some vehicle whose node sequence drops back at least twice. For
            // example, 0,1,2,3,0,1,2,0 drops at 3→0 and 2→0, because each node is compared with
            // the one before it.
            foreach (var type in new[] { "Bus", "Tram", "Train" })
            {
                // Back to route node 0 twice: round the whole line and on.
                Assert.Contains(seen.Where(v => v.type == type).GroupBy(v => v.id).Select(g => g.Select(v => v.node).ToArray()), nodes => nodes.Skip(1).Where((node, i) => node < nodes[i]).Count() >= 2);
            }

            File.Delete(file);
        }

        [Fact]
        public void ARouteFreesThePlaceOfADestroyedVehicleAndGetsANewOne()
        {
            using var player = Run(60, new StringWriter());
            var manager = player.World.EntityManager;
            // The first vehicle linked to a fixed route, together with its route entity and the
            // route's current vehicle count.
            var vehicle = All<TrafficFixedRouteLinkComponent>(player.World).First();
            var route = manager.GetComponentData<TrafficFixedRouteLinkComponent>(vehicle).RouteEntity;
            var count = manager.GetComponentData<TrafficPublicRouteCapacityComponent>(route).CurrentVehicleCount;

            // The vehicle is destroyed outside the systems, and one frame later the route's count
            // must be one lower.
            manager.DestroyEntity(vehicle);
            player.Run(1, 1f / 60f);
            Assert.False(manager.Exists(vehicle));
            Assert.Equal(count - 1, manager.GetComponentData<TrafficPublicRouteCapacityComponent>(route).CurrentVehicleCount);

            // 120 frames (2 s) later, a replacement brings the count back to what it was.
            player.Run(120, 1f / 60f);
            Assert.Equal(count, manager.GetComponentData<TrafficPublicRouteCapacityComponent>(route).CurrentVehicleCount);
        }

        [Fact]
        public void ATrafficAreaIsBakedAtItsCrossroadAndLocksWhileItsQueueIsFull()
        {
            using var player = Run(10, new StringWriter());
            var manager = player.World.EntityManager;
            var area = All<TrafficAreaComponent>(player.World).Single();
            // Four enter nodes, and each one points back at the single area entity.
            var enterNodes = All<TrafficAreaNode>(player.World).Where(n => manager.GetComponentData<TrafficAreaNode>(n).TrafficAreaNodeType == TrafficAreaNodeType.Enter).ToArray();
            Assert.Equal(4, enterNodes.Length);
            Assert.All(enterNodes, node => Assert.Equal(area, manager.GetComponentData<TrafficAreaNode>(node).AreaEntity));
            // The processing tag starts disabled on every enter node.
            Assert.All(enterNodes, node => Assert.False(manager.IsComponentEnabled<TrafficAreaProcessEnteredNodeTag>(node)));
            // Both lists are sorted by entity index, so only the same set of nodes is checked and
            // not the buffer order.
            Assert.Equal(enterNodes.OrderBy(n => n.Index), manager.GetBuffer<TrafficAreaEnterNodeElement>(area).AsNativeArray().ToArray().Select(e => e.NodeEntity).OrderBy(n => n.Index));

            // Three cars are written straight into the enter queue.
            foreach (var car in All<TrafficTag>(player.World).Take(3))
            {
                manager.GetBuffer<TrafficAreaEnterCarQueueElement>(area).Add(new TrafficAreaEnterCarQueueElement { TrafficEntity = car });
            }

            // The lock state is recomputed when this tag is enabled, and the tag is disabled again
            // after that frame.
            manager.SetComponentEnabled<TrafficAreaUpdateLockStateTag>(area, true);
            player.Run(1, 1f / 60f);
            // With three cars queued, the area is locked.
            Assert.True(manager.GetComponentData<TrafficAreaComponent>(area).Locked);
            Assert.False(manager.IsComponentEnabled<TrafficAreaUpdateLockStateTag>(area));

            // Removing the head car leaves two queued, and recomputing the lock unlocks the area.
            manager.GetBuffer<TrafficAreaEnterCarQueueElement>(area).RemoveAt(0);
            manager.SetComponentEnabled<TrafficAreaUpdateLockStateTag>(area, true);
            player.Run(1, 1f / 60f);
            Assert.False(manager.GetComponentData<TrafficAreaComponent>(area).Locked);
        }

        [Fact]
        public void ATramPushedOffItsRailIsPulledBackFacingAlongTheRail()
        {
            using var player = Run(120, new StringWriter());
            var manager = player.World.EntityManager;
            // The first custom-locomotion vehicle that is linked to a fixed route.
            var tram = All<TrafficCustomLocomotion>(player.World).First(v => manager.HasComponent<TrafficFixedRouteLinkComponent>(v));
            var transform = manager.GetComponentData<Unity.Transforms.LocalTransform>(tram);
            var start = transform.Position;
            // rail is the tram's forward direction, and side = cross(rail, up) is perpendicular to
            // it in the ground plane.
            var rail = Unity.Mathematics.math.rotate(transform.Rotation, Unity.Mathematics.math.forward());
            var side = Unity.Mathematics.math.cross(rail, Unity.Mathematics.math.up());
            // The tram is pushed 2 units sideways off its rail.
            transform.Position += side * 2;
            manager.SetComponentData(tram, transform);

            player.Run(30, 1f / 60f);
            transform = manager.GetComponentData<Unity.Transforms.LocalTransform>(tram);
            // After 30 frames the sideways offset is still 1.6 to 1.85 of the 2 units, so it has
            // been pulled back by 0.15 to 0.4.
            Assert.InRange(Unity.Mathematics.math.dot(transform.Position - start, side), 1.6f, 1.85f);
            // It kept moving forward along the rail by more than 1 unit.
            Assert.True(Unity.Mathematics.math.dot(transform.Position - start, rail) > 1);
            // A dot product above 0.99999 means the heading is within about 0.26° of the rail
            // direction.
            Assert.True(Unity.Mathematics.math.dot(Unity.Mathematics.math.rotate(transform.Rotation, Unity.Mathematics.math.forward()), rail) > 0.99999f);
        }

        [Fact]
        public void ABusStopsAtAStationWithItsQueueOpenForTheStationTimeThenLeavesIt()
        {
            using var player = Run(30, new StringWriter());
            var manager = player.World.EntityManager;
            // Pedestrian nodes attached to traffic nodes through their capacity components, with
            // null entries dropped and duplicates removed.
            var stations = All<TrafficNodeCapacityComponent>(player.World).Select(n => manager.GetComponentData<TrafficNodeCapacityComponent>(n).PedestrianNodeEntity).Where(p => p != Entity.Null).Distinct().ToArray();
            Assert.NotEmpty(stations);

            // Each node becomes a public-traffic station with a fixed 2 s idle time and a
            // wait-queue tag that starts disabled.
            foreach (var station in stations)
            {
                var settings = manager.GetComponentData<Rentanix.DotsCity.Simulation.Pedestrian.NodeSettingsComponent>(station);
                settings.NodeType = Rentanix.Gameplay.Road.PedestrianNodeType.PublicTraffic;
                manager.SetComponentData(station, settings);
                manager.AddComponentData(station, new Rentanix.DotsCity.Simulation.Pedestrian.NodeIdleComponent { MinIdleTime = 2, MaxIdleTime = 2 });
                manager.AddComponent<Rentanix.DotsCity.Simulation.Pedestrian.NodeProcessWaitQueueTag>(station);
                manager.SetComponentEnabled<Rentanix.DotsCity.Simulation.Pedestrian.NodeProcessWaitQueueTag>(station, false);
            }

            Entity bus = Entity.Null;

            // Waits up to 1800 frames (30 s) for a vehicle that has a car capacity to be idling at
            // a stop.
            for (int i = 0; i < 1800 && bus == Entity.Null; i++)
            {
                player.Run(1, 1f / 60f);
                bus = All<TrafficPublicIdleComponent>(player.World).FirstOrDefault(v => manager.HasComponent<Rentanix.DotsCity.Simulation.Car.CarCapacityComponent>(v));
            }

            var stop = manager.GetComponentData<TrafficPublicIdleComponent>(bus).NodeEntity;
            var at = manager.GetComponentData<Unity.Transforms.LocalTransform>(bus).Position;
            Assert.Contains(stop, stations);
            // The stop's wait queue is open while the bus is stopped there.
            Assert.True(manager.IsComponentEnabled<Rentanix.DotsCity.Simulation.Pedestrian.NodeProcessWaitQueueTag>(stop));
            Assert.True(manager.IsComponentEnabled<TrafficIdleTag>(bus));

            // 90 frames is 1.5 s, less than the 2 s idle time, so the bus is still idle and has
            // moved less than 0.5.
            player.Run(90, 1f / 60f);
            Assert.True(manager.HasComponent<TrafficPublicIdleComponent>(bus));
            Assert.True(Unity.Mathematics.math.distance(at, manager.GetComponentData<Unity.Transforms.LocalTransform>(bus).Position) < 0.5f);

            // 60 more frames makes 2.5 s in all, past the 2 s idle time, so the bus has left and
            // the queue is closed again.
            player.Run(60, 1f / 60f);
            Assert.False(manager.HasComponent<TrafficPublicIdleComponent>(bus));
            Assert.False(manager.IsComponentEnabled<Rentanix.DotsCity.Simulation.Pedestrian.NodeProcessWaitQueueTag>(stop));
        }
    }
}
