/*
 * Converts a list of road segments, whose traffic and pedestrian nodes point at each other
 * directly, into a flat form held in a ScriptableObject, and rebuilds live segments from it. Pack
 * gives every node an index that counts across all segments, then replaces each node-to-node link
 * with that index, using -1 for no link. Unpack reverses this by creating fresh node objects in
 * the same segment and node order. It then turns the stored indices back into references through
 * lists filled in that order. Both directions copy paths through the shared CopyPath helper.
 */
using Rentanix.Gameplay.Config.Road;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.DotsCity.RuntimeRoad.Custom
{
    [Serializable]
    public class RuntimeSegmentCustomPacked
    {
        public Vector3 Position;

        /// <summary>
        /// Unity serializes this field by reference rather than inline. Pack and Unpack both assign
        /// the same container object, so a packed segment and its unpacked segment share one
        /// instance.
        /// </summary>
        [SerializeReference]
        public SharedLightStateContainer LightStateContainer;

        /// <summary>
        /// Each list keeps the order in which Pack visited the segment's nodes and paths. Unpack
        /// depends on that order to match stored indices back to nodes.
        /// </summary>
        public List<TrafficNodeDataPacked> Nodes = new List<TrafficNodeDataPacked>();
        public List<PedestrianNodeDataPacked> PedestrianNodes = new List<PedestrianNodeDataPacked>();
        public List<PathData> AllPaths = new List<PathData>();
    }

    [Serializable]
    public class TrafficNodeDataPacked
    {
        public TrafficNodeData Data;
        /// <summary>
        /// Index counts across all segments in the asset, not within one segment. In Unpack it is
        /// also the position of this node in the flattened node list.
        /// </summary>
        public int Index;

        /// <summary>
        /// The hash is the Index, while Equals keeps reference equality. Unpack's dictionary
        /// therefore finds only the same packed instance, and Index must not change while the
        /// instance is a key.
        /// </summary>
        public override int GetHashCode()
        {
            return Index;
        }

        /// <summary>
        /// Like the two fields below, this stores an index into the flattened node lists, with -1
        /// meaning no link. Left and right point into the pedestrian nodes, and ConnectedNodeIndex
        /// points into the traffic nodes.
        /// </summary>
        public int CrosswalkNodeLeftIndex = -1;
        public int CrosswalkNodeRight = -1;
        public int ConnectedNodeIndex = -1;
    }

    /// <summary>
    /// Makes the asset creatable from the editor's Create menu.
    /// </summary>
    [CreateAssetMenu(fileName = "NewRoadNetwork", menuName = "Rentanix/Road Network Asset")]
    public class RoadNetworkAsset : ScriptableObject
    {
        public List<RuntimeSegmentCustomPacked> PackedSegments = new();

        public void Pack(List<RuntimeSegmentCustom> segments)
        {
            // The field is cleared first and only replaced by the new list at the end. If any
            // lookup below throws, the asset is left with no segments.
            PackedSegments.Clear();

            int trafficNodeIndexer = 0;
            int pedestrianNodeIndexer = 0;

            // These dictionaries map live nodes to their packed wrappers. The second pass uses
            // them to turn references into indices. A node listed twice, even in two segments,
            // makes Add throw.
            Dictionary<TrafficNodeData, TrafficNodeDataPacked> trafficNodesDict = new();
            Dictionary<PedestrianNodeData, PedestrianNodeDataPacked> pedestrianNodesDict = new();

            var packedSegments = new List<RuntimeSegmentCustomPacked>();

            var packedAllTrafficNodes = new List<TrafficNodeDataPacked>();
            var packedAllPedestrianNodes = new List<PedestrianNodeDataPacked>();

            // 1st pass

            for (var segmentIndex = 0; segmentIndex < segments.Count; segmentIndex++)
            {
                var segment = segments[segmentIndex];
                // CrossroadID holds segmentIndex * 10 only during packing, so segment 3 gets 30.
                // The third pass sets every segment back to 0.
                segment.CrossroadID = (segmentIndex * 10);

                var dataItem = new RuntimeSegmentCustomPacked();
                packedSegments.Add(dataItem);
                dataItem.Position = segment.Position;
                dataItem.LightStateContainer = segment.LightStateContainer;

                foreach (var node in segment.GetNodes())
                {
                    // Indices go up in segment order and then node order. With 3 nodes in segment
                    // 0 and 2 in segment 1, segment 1's nodes get 3 and 4.
                    var item = new TrafficNodeDataPacked()
                    {
                        Index = trafficNodeIndexer++,
                        Data = node
                    };

                    trafficNodesDict.Add(node, item);
                    packedAllTrafficNodes.Add(item);

                    dataItem.Nodes.Add(item);
                }

                foreach (var node in segment.PedestrianNodes)
                {
                    // RuntimeID on the live pedestrian node is set to its global index. Unlike
                    // CrossroadID, it is not reset afterwards.
                    node.RuntimeID = pedestrianNodeIndexer;
                    var item = new PedestrianNodeDataPacked()
                    {
                        Index = pedestrianNodeIndexer++,
                        Data = node
                    };

                    packedAllPedestrianNodes.Add(item);
                    pedestrianNodesDict.Add(node, item);
                    dataItem.PedestrianNodes.Add(item);
                }

                foreach (var path in segment.AllPaths)
                {
                    var item = CopyPath(path);
                    dataItem.AllPaths.Add(item);
                }
            }

            // 2nd pass

            foreach (var trafficNodePacked in packedAllTrafficNodes)
            {
                // Links are resolved only after all segments are indexed, because a node may point
                // into a later segment. Any target that is not a node of one of the packed
                // segments throws KeyNotFoundException.
                var connectedNode = trafficNodePacked.Data.ConnectedExternalNode;

                if (connectedNode != null)
                {
                    var connectedNodePacked = trafficNodesDict[connectedNode];
                    trafficNodePacked.ConnectedNodeIndex = connectedNodePacked.Index;
                }

                if (trafficNodePacked.Data.CrosswalkNodeLeft != null)
                {
                    var connectedNodePacked = pedestrianNodesDict[trafficNodePacked.Data.CrosswalkNodeLeft];
                    trafficNodePacked.CrosswalkNodeLeftIndex = connectedNodePacked.Index;
                }

                if (trafficNodePacked.Data.CrosswalkNodeRight != null)
                {
                    var connectedNodePacked = pedestrianNodesDict[trafficNodePacked.Data.CrosswalkNodeRight];
                    trafficNodePacked.CrosswalkNodeRight = connectedNodePacked.Index;
                }
            }

            foreach (var pedestrianNodePacked in packedAllPedestrianNodes)
            {
                // Pedestrian chains are stored the same way: Next and Previous become global
                // pedestrian indices, and a null link leaves the packed default in place.
                var connectedNode = pedestrianNodePacked.Data.Next;

                if (connectedNode != null)
                {
                    var targetNode = pedestrianNodesDict[connectedNode];
                    pedestrianNodePacked.Next = targetNode.Index;
                }

                var probNode = pedestrianNodePacked.Data.Previous;

                if (probNode != null)
                {
                    var targetNode = pedestrianNodesDict[probNode];
                    pedestrianNodePacked.Previous = targetNode.Index;
                }
            }

            // 3rd pass

            foreach (var segment in segments)
            {
                segment.CrossroadID = 0;
            }

            PackedSegments = packedSegments;
        }


        /// <summary>
        /// Returns new segment and node objects every time it is called. It never hands out the
        /// objects stored in the asset, and it leaves PackedSegments unchanged.
        /// </summary>
        public List<RuntimeSegmentCustom> Unpack()
        {
            var segments = new List<RuntimeSegmentCustom>();

            Dictionary<TrafficNodeDataPacked, TrafficNodeData> trafficNodesDict = new();
            Dictionary<PedestrianNodeDataPacked, PedestrianNodeData> pedestrianNodesDict = new();

            // These lists are filled in the same segment and node order that Pack used to assign
            // indices. That makes position i hold the packed node whose Index is i, so a stored
            // index can be used directly as a list position.
            var vehicleNodeList = new List<TrafficNodeDataPacked>();
            var pedestrianNodeList = new List<PedestrianNodeDataPacked>();

            // 1st pass

            foreach (var packedSegment in PackedSegments)
            {
                var unpackedSegment = new RuntimeSegmentCustom()
                {
                    Position = packedSegment.Position,
                    LightStateContainer = packedSegment.LightStateContainer,
                };

                foreach (var trafficNodePacked in packedSegment.Nodes)
                {
                    // The node is built from the packed Data, and the listed fields are copied
                    // again explicitly. Crosswalk and external links stay empty until the second
                    // pass.
                    var trafficNode = new TrafficNodeData(
                        unpackedSegment,
                        trafficNodePacked.Data.LocalNodeIndex,
                        trafficNodePacked.Data, false)
                    {
                        MinLocalPathIndex = trafficNodePacked.Data.MinLocalPathIndex,
                        MaxLocalPathIndex = trafficNodePacked.Data.MaxLocalPathIndex,
                        NodeType = trafficNodePacked.Data.NodeType,
                        LightIndex = trafficNodePacked.Data.LightIndex,
                    };

                    unpackedSegment.Nodes.Add(trafficNode);
                    // Sets Owner explicitly even though the segment was already passed to the
                    // constructor.
                    trafficNode.Owner = unpackedSegment;

                    trafficNodesDict.Add(trafficNodePacked, trafficNode);
                    vehicleNodeList.Add(trafficNodePacked);
                }

                foreach (var pedestrianNodePacked in packedSegment.PedestrianNodes)
                {
                    // The node is rebuilt field by field, so only the listed values carry over.
                    // Previous and Next are linked in the second pass, and RuntimeID is not set
                    // here.
                    var pedestrianNode = new PedestrianNodeData()
                    {
                        Position = pedestrianNodePacked.Data.Position,
                        ConnectedNodeIndex = pedestrianNodePacked.Data.ConnectedNodeIndex,
                        LightIndex = pedestrianNodePacked.Data.LightIndex,
                        PedestrianNodeType = pedestrianNodePacked.Data.PedestrianNodeType,
                        NodeShapeType = pedestrianNodePacked.Data.NodeShapeType,
                        CanSpawnInView = pedestrianNodePacked.Data.CanSpawnInView,
                        ChanceToSpawn = pedestrianNodePacked.Data.ChanceToSpawn,
                        Weight = pedestrianNodePacked.Data.Weight,
                        CustomAchieveDistance = pedestrianNodePacked.Data.CustomAchieveDistance,
                        Width = pedestrianNodePacked.Data.Width,
                        Height = pedestrianNodePacked.Data.Height,
                        HasMovementRandomOffset = pedestrianNodePacked.Data.HasMovementRandomOffset,
                    };

                    pedestrianNode.Owner = unpackedSegment;
                    unpackedSegment.PedestrianNodes.Add(pedestrianNode);

                    pedestrianNodesDict.Add(pedestrianNodePacked, pedestrianNode);
                    pedestrianNodeList.Add(pedestrianNodePacked);
                }

                foreach (var item in packedSegment.AllPaths)
                {
                    var path = CopyPath(item);
                    unpackedSegment.AllPaths.Add(path);
                }

                segments.Add(unpackedSegment);
            }

            // 2nd pass

            foreach (var trafficNodePacked in vehicleNodeList)
            {
                // The dictionary key is the packed instance itself, and it maps to the live node
                // created for it in the first pass.
                var trafficNodeOriginal = trafficNodesDict[trafficNodePacked];

                if (trafficNodePacked.ConnectedNodeIndex != -1)
                {
                    // Example: ConnectedNodeIndex 3 selects vehicleNodeList[3], the first node of
                    // segment 1 in the example above. The dictionary then yields that node's new
                    // live object.
                    var trafficNodePackedTarget = vehicleNodeList[trafficNodePacked.ConnectedNodeIndex];
                    trafficNodeOriginal.ConnectedExternalNode = trafficNodesDict[trafficNodePackedTarget];
                }

                if (trafficNodePacked.CrosswalkNodeRight != -1)
                {
                    var trafficNodePackedTarget = pedestrianNodeList[trafficNodePacked.CrosswalkNodeRight];
                    trafficNodeOriginal.CrosswalkNodeRight = pedestrianNodesDict[trafficNodePackedTarget];
                }

                if (trafficNodePacked.CrosswalkNodeLeftIndex != -1)
                {
                    var trafficNodePackedTarget = pedestrianNodeList[trafficNodePacked.CrosswalkNodeLeftIndex];
                    trafficNodeOriginal.CrosswalkNodeLeft = pedestrianNodesDict[trafficNodePackedTarget];
                }
            }

            foreach (var pedestrianNodePacked in pedestrianNodeList)
            {
                var pedestrianNodeOriginal = pedestrianNodesDict[pedestrianNodePacked];

                // An index outside the list, for example from an asset edited by hand, throws
                // ArgumentOutOfRangeException here.
                if (pedestrianNodePacked.Previous != -1)
                {
                    var probeNodePacked = pedestrianNodeList[pedestrianNodePacked.Previous];
                    pedestrianNodeOriginal.Previous = pedestrianNodesDict[probeNodePacked];
                }

                if (pedestrianNodePacked.Next != -1)
                {
                    var nextNodePacked = pedestrianNodeList[pedestrianNodePacked.Next];
                    pedestrianNodeOriginal.Next = pedestrianNodesDict[nextNodePacked];
                }
            }

            return segments;
        }

        /// <summary>
        /// Returns a new PathData with the listed fields copied. Any field not listed keeps the
        /// PathData default.
        /// </summary>
        private static PathData CopyPath(PathData path)
        {
            var newPath = new PathData()
            {
                GlobalPathIndex = path.GlobalPathIndex,
                SourceLaneIndex = path.SourceLaneIndex,
                ConnectedLaneIndex = path.ConnectedLaneIndex,
                ConnectedNodeIndex = path.ConnectedNodeIndex,
                External = path.External,

                LocalPathIndex = path.LocalPathIndex,

                SpeedLimit = path.SpeedLimit,
                Priority = path.Priority,

                TrafficGroup = path.TrafficGroup,
                RoadId = path.RoadId,
            };

            // Fills the new path's own Waypoints collection rather than assigning the source's, so
            // adding or removing waypoints on one path leaves the other's list unchanged.
            newPath.Waypoints.AddRange(path.Waypoints);
            return newPath;
        }
    }
}
