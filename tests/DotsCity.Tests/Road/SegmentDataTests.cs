/*
 * Builds a small runtime road segment directly from node settings and paths. It then checks the
 * segment's queries: each node's local path range, lane positions, route width, path lookup,
 * closest lane, inserting paths and inverted copies. It also covers walkways and crosswalks with
 * their light indices, packing a network asset and unpacking it with links restored, and the scene
 * view object that holds a segment.
 */
using System.Collections.Generic;
using Rentanix.CityEditor.Utils;
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.Gameplay.Config.Road;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Road
{
    public class SegmentDataTests
    {
        /// <summary>
        /// Every helper lane connects to node 1 and has speed limit 10.
        /// </summary>
        private static RoadSceneUtils.PathData Lane(int from, int to, params Vector3[] points) =>
            new RoadSceneUtils.PathData { Waypoints = new List<Vector3>(points), StartLaneIndex = from, ConnectedLaneIndex = to, ConnectedNodeIndex = 1, SpeedLimit = 10 };

        /// <summary>A two-lane two-way road from (0,0,10) to (0,0,50); node 0 faces -z, out of the road.</summary>
        public static RuntimeSegmentCustom Road()
        {
            // Two lanes 4 m wide, so the road is 8 m across.
            var settings = new RoadSceneUtils.BaseSettings { LaneCount = 2, LaneWidth = 4 };
            // The 180° turn about y makes node 0 face -z, away from the road.
            var start = new RoadSceneUtils.NodeSettings { Position = new Vector3(0, 0, 10), Rotation = Quaternion.Euler(0, 180, 0), Settings = settings };
            var end = new RoadSceneUtils.NodeSettings { Position = new Vector3(0, 0, 50), Settings = settings };
            var segment = new RuntimeSegmentCustom();
            // The first two paths leave node 0 northbound at x = 2 and x = 6; the third leaves
            // node 1 southbound at x = -2.
            segment.AddNodesRaw(new List<RoadSceneUtils.NodeSettings> { start, end }, new List<RoadSceneUtils.PathData>
            {
                Lane(0, 0, new Vector3(2, 0, 10), new Vector3(2, 0, 50)),
                Lane(1, 1, new Vector3(6, 0, 10), new Vector3(6, 0, 50)),
                Lane(0, 0, new Vector3(-2, 0, 50), new Vector3(-2, 0, 10)),
            });
            return segment;
        }

        /// <summary>
        /// Passes when the two points are less than 1 mm apart.
        /// </summary>
        internal static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");

        [Fact]
        public void SegmentFromNodeSettingsAnswersPathAndLaneQueries()
        {
            var segment = Road();
            var start = segment.GetNode(0);
            var end = segment.GetNode(1);

            // Ranges are [min, max): node 0 owns paths 0 and 1, and node 1 owns path 2.
            Assert.Equal((0, 2), (start.MinLocalPathIndex, start.MaxLocalPathIndex));
            Assert.Equal((2, 3), (end.MinLocalPathIndex, end.MaxLocalPathIndex));
            // The segment's position is the midpoint of its two nodes.
            Assert.Equal(new Vector3(0, 0, 30), segment.Position);
            Assert.Equal(0, start.LightIndex);
            Assert.Equal(0, end.LightIndex);

            // Right lanes depart into the road on the node's -Right side (+x for a node facing -z).
            Near(new Vector3(6, 0, 10), start.GetLanePosition(1));
            // The arriving flag mirrors the lane onto the other side, x = -2.
            Near(new Vector3(-2, 0, 10), start.GetLanePosition(0, true));
            Assert.Equal(8f, start.CalculatedRouteWidth);
            // Lane 1 of node 0 to lane 1 of node 1 is the second path.
            Assert.Same(segment.AllPaths[1], segment.TryToGetPath(start, 1, 1, end));

            // The nearest lane to (-3,0,48) is the southbound lane at x = -2.
            segment.GetClosestLaneOnSegment(new Vector3(-3, 0, 48), out var node, out var lane, out var external, out var position);
            Assert.Equal((end, 0, false), (node, lane, external));
            // The position returned is the lane's point at its node, (-2,0,50), not the spot
            // nearest z = 48.
            Near(new Vector3(-2, 0, 50), position);

            var extra = new PathData { Waypoints = { new Vector3(1, 0, 10), new Vector3(1, 0, 50) } };
            // Inserting after node 0's paths gives the new path local index 2 and shifts node 1's
            // path and range up by one.
            segment.AddPath(start, extra);
            Assert.Equal(2, extra.LocalPathIndex);
            Assert.Equal((3, 4), (end.MinLocalPathIndex, end.MaxLocalPathIndex));
            Assert.Equal(3, segment.AllPaths[3].LocalPathIndex);

            var copy = new RuntimeSegmentCustom();
            copy.AddNodes(segment.Nodes, true);
            // The inverted copy faces the other way, so its departing lanes lie where the original's arrive.
            Near(start.GetLanePosition(0, true), copy.GetNode(0).GetLanePosition(0));

            // Node settings read back from a node keep its position and lane count.
            var settings = end.GetSettings();
            Assert.Equal(end.Position, settings.Position);
            Assert.Equal(2, settings.Settings.LaneCount);
        }

        [Fact]
        public void WalkwaysAndCrosswalksGetLinksAndLightIndices()
        {
            var lights = ScriptableObject.CreateInstance<SharedLightStateContainer>();
            var segment = Road();
            // The shared light container gives the segment two light phases.
            segment.AddLightContainer(lights);
            var start = segment.GetNode(0);
            start.CrosswalkOffset = new Vector3(1, 0, 0);

            // Three walkway points plus the crosswalk's two nodes make 5 pedestrian nodes.
            segment.AddPedestrianNodes(new List<Vector3> { new Vector3(9, 0, 11), new Vector3(9, 0, 30), new Vector3(9, 0, 49) });
            start.CreateCrosswalk(2f);

            Assert.Equal(5, segment.PedestrianNodes.Count);
            var walk = segment.PedestrianNodes;
            Assert.Same(walk[1], walk[0].Next);
            Assert.Same(walk[1], walk[2].Previous);
            // The walkway ends link to the nearest road node (0 at z = 11, 1 at z = 49); the
            // middle point links to none (-1).
            Assert.Equal((0, -1, 1), (walk[0].ConnectedNodeIndex, walk[1].ConnectedNodeIndex, walk[2].ConnectedNodeIndex));

            // Both crosswalk ends sit at the node's z = 10, on either side of the road.
            Near(new Vector3(9, 0, 10), start.CrosswalkNodeRight.Position);
            Near(new Vector3(-9, 0, 10), start.CrosswalkNodeLeft.Position);
            Assert.True(start.CrosswalkNodeLeft.CrosswalkNode);
            // Two light phases: pedestrians cross while the node's own phase stops.
            Assert.Equal(1, start.CrosswalkNodeRight.LightIndex);
            Assert.Equal(1, start.GetCrosswalkNodeIndex(start.CrosswalkNodeLeft));

            // A second call adds no nodes, so the count stays at 5.
            start.CreateCrosswalk(2f);
            Assert.Equal(5, segment.PedestrianNodes.Count);
        }

        [Fact]
        public void NetworkAssetPacksAndUnpacksLinks()
        {
            var road = Road();
            var crossroad = new RuntimeSegmentCustom();
            // The crossroad is an inverted copy of the road's end node, linked back to it as its
            // external node.
            crossroad.AddNodes(new List<TrafficNodeData> { road.GetNode(1) }, true);
            crossroad.GetNode(0).ConnectedExternalNode = road.GetNode(1);
            road.GetNode(1).CreateCrosswalk(1f);

            var asset = ScriptableObject.CreateInstance<RoadNetworkAsset>();
            // Unpacking creates new objects, and links are rebuilt between the loaded objects, not
            // to the originals.
            asset.Pack(new List<RuntimeSegmentCustom> { road, crossroad });
            var loaded = asset.Unpack();

            Assert.Equal(2, loaded.Count);
            Assert.Equal(3, loaded[0].AllPaths.Count);
            Assert.NotSame(road.AllPaths[0], loaded[0].AllPaths[0]);
            Assert.Equal(road.AllPaths[2].Waypoints, loaded[0].AllPaths[2].Waypoints);
            Assert.Same(loaded[0].GetNode(1), loaded[1].GetNode(0).ConnectedExternalNode);
            Assert.Same(loaded[0].PedestrianNodes[1], loaded[0].GetNode(1).CrosswalkNodeLeft);
            Assert.Equal((2, 3), (loaded[0].GetNode(1).MinLocalPathIndex, loaded[0].GetNode(1).MaxLocalPathIndex));
        }

        [Fact]
        public void SegmentViewHoldsTheDataOnASceneObject()
        {
            var segment = Road();
            // Creates a new scene object at the given position that holds the segment.
            var view = RuntimeSegmentCustomView.GetView(segment, new Vector3(0, 0, 30), "Road");
            Assert.Same(segment, view.RuntimeSegmentCustom);
            Assert.Equal(new Vector3(0, 0, 30), view.transform.position);

            var parent = new GameObject("Parent");
            // This overload attaches the view to an existing object and takes that object's
            // position.
            var attached = RuntimeSegmentCustomView.GetView(segment, parent);
            Assert.Same(parent, attached.gameObject);
            Assert.Equal(parent.transform.position, attached.Position);
        }
    }
}
