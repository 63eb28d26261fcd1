/*
 * Generates runtime roads from raw polylines and checks the resulting network. The checks cover
 * crossroads, the short road between them being dropped, close ends merged into a joint, and dead
 * ends. The async tests run generation on a worker thread while the test pumps player frames, so
 * the main-thread side can hand results to the road manager and invoke callbacks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DotsCity.Player;
using Rentanix.CityEditor.Utils;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.Gameplay.Road;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Road
{
    public class RoadGenerationTests
    {
        /// <summary>
        /// Wraps each waypoint array as one raw path, in the given order.
        /// </summary>
        public static List<RoadSceneUtils.RawPathData> Roads(params Vector3[][] lines) =>
            lines.Select(l => new RoadSceneUtils.RawPathData { Waypoints = l.ToList() }).ToList();

        /// <summary>A west-east road crossed by two north-south roads 20 m apart, and two roads ending 3.6 m apart.</summary>
        public static List<RoadSceneUtils.RawPathData> City() => Roads(
            new[] { new Vector3(-90, 0, 10), new Vector3(110, 0, 10) },
            new[] { new Vector3(10, 0, -90), new Vector3(10, 0, 110) },
            new[] { new Vector3(30, 0, -90), new Vector3(30, 0, 110) },
            new[] { new Vector3(200, 0, 0), new Vector3(300, 0, 0) },
            new[] { new Vector3(302, 0, 3), new Vector3(400, 0, 3) });

        /// <summary>Player frames until done, as the generation runs on a worker thread meanwhile.</summary>
        internal static void FramesUntil(CityWorld city, System.Func<bool> done)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();

            // Capped at 10 s, so a stuck generation ends the loop and fails the assertions instead
            // of hanging the test.
            while (!done() && watch.ElapsedMilliseconds < 10000)
            {
                city.Frames(1);
                // Sleeping briefly leaves the worker thread time to progress between frames.
                System.Threading.Thread.Sleep(1);
            }
        }

        [Fact]
        public void PolylinesBecomeRoadsCrossroadsJointsAndDeadEnds()
        {
            using var city = new CityWorld();
            var (generator, manager) = RoadScene.Build();
            var segments = generator.CreateRoads(City());
            city.Frames(3);

            // 11 = 2 crossroads + the west and east arms + 4 north/south arms + the joint + the 2
            // roads it links.
            Assert.Equal(11, segments.Count);
            Assert.Equal(segments.Count, manager.Segments.Count);
            var crossroads = segments.Where(s => s.NodeCount == 4).ToList();
            Assert.Equal(2, crossroads.Count);
            // The 5.8 m road left between the crossroads is removed; they meet at its middle.
            Assert.Contains(crossroads[0].Nodes, a => crossroads[1].Nodes.Any(b => Vector3.Distance(a.Position, b.Position) < 0.01f && Vector3.Distance(a.Position, new Vector3(20, 0, 10)) < 0.01f));
            // The two close ends are merged into a two-node joint.
            var joint = segments.Single(s => s.NodeCount == 2 && s.GetNode(0).ConnectedExternalNode != null);
            // The joint sits at the midpoint of the two close ends: ((300 + 302) / 2, 0, (0 + 3) /
            // 2).
            Assert.Equal(new Vector3(301, 0, 1.5f), joint.Position);
            // 8 free ends: west, east, two north, two south, plus x = 200 and x = 400.
            Assert.Equal(8, segments.SelectMany(s => s.Nodes).Count(n => n.NodeType == TrafficNodeType.VehicleDestroyNode));
        }

        [Fact]
        public void AsyncGenerationHandsTheRoadsToTheManagerInBatches()
        {
            using var city = new CityWorld();
            // The dead-end type is set on the generator by field name before anything is
            // generated.
            var (generator, manager) = RoadScene.Build(g => RoadScene.SetField(g, "deadEndType", 2));
            city.Frames(1);

            // The task completes on the worker; the frames pumped below let the manager take the
            // batches.
            var task = generator.CreateRoadsAsync(City(), 4);
            List<RuntimeSegmentCustom> batched = null;

            FramesUntil(city, () => task.IsCompleted);

            // On failure the message shows the worker's exception, or the task status if there is
            // none.
            Assert.True(task.IsCompletedSuccessfully, task.Exception?.ToString() ?? task.Status.ToString());
            Assert.Equal(task.Result.Count, manager.Segments.Count);
            // U-turn dead ends: each free end gets one path from its arriving lane back out.
            Assert.Equal(8, task.Result.SelectMany(s => s.AllPaths).Count(p => p.External));

            // The callback variant sets batched once the result is delivered, which ends the frame
            // loop below.
            generator.CreateRoadsAsyncTask(Roads(new[] { new Vector3(500, 0, 0), new Vector3(600, 0, 0) }), result => batched = result, 1);

            FramesUntil(city, () => batched != null);

            Assert.Single(batched);
            Assert.Contains(batched[0], manager.Segments);
        }

        [Fact]
        public void AsyncGenerationStillCallsBackWhenAPathBreaksIt()
        {
            using var city = new CityWorld();
            var (generator, manager) = RoadScene.Build();
            city.Frames(1);
            List<RuntimeSegmentCustom> result = null;

            // A path without waypoints makes the generation throw on the worker thread.
            generator.CreateRoadsAsyncTask(new List<RoadSceneUtils.RawPathData> { new RoadSceneUtils.RawPathData { Waypoints = null } }, r => result = r, 1);

            FramesUntil(city, () => result != null);

            Assert.NotNull(result);
            Assert.Empty(result);
            Assert.Empty(manager.Segments);
        }
    }
}
