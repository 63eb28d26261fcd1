/*
 * Holds one road segment or crossroad at runtime. It stores the segment's traffic nodes, the paths
 * leaving them and its pedestrian nodes, plus a MonoBehaviour that puts the segment on a
 * GameObject. The AddNodes overloads fill Nodes and AllPaths so that each node owns one contiguous
 * half-open slice [MinLocalPathIndex, MaxLocalPathIndex) of AllPaths, and AddPaths and AddPath
 * keep those slices in step. After nodes are added, a centre Position is derived if none was set,
 * and AddTrafficLights splits the nodes into light groups 0 and 1. TakenPaths is filled elsewhere,
 * maps a local path index to a global one, and is released through Dispose.
 */
using Unity.Collections;
using Rentanix.CityEditor.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;
using Rentanix.Gameplay.Road;
using System.Linq;
using Rentanix.Gameplay.Config.Road;

namespace Rentanix.DotsCity.RuntimeRoad.Custom
{
    [Serializable]
    public class RuntimeSegmentCustom : IEquatable<RuntimeSegmentCustom>
    {
        public SharedLightStateContainer LightStateContainer;

        public List<TrafficNodeData> Nodes = new(8);
        public List<PedestrianNodeData> PedestrianNodes = new(32);
        /// <summary>
        /// Flat list of the paths of all nodes in node order. A node's paths lie between its
        /// MinLocalPathIndex (inclusive) and MaxLocalPathIndex (exclusive), and AddNodes, AddPaths
        /// and AddPath keep each PathData.LocalPathIndex equal to its position here.
        /// </summary>
        public List<PathData> AllPaths = new(32);

        public RuntimeSegmentCustom()
        {

        }

        public RuntimeSegmentCustom(Vector3 position)
        {
            // A Position given here is kept, because AddNodes derives a centre only while Position
            // is still the zero vector.
            Position = position;
        }

        public Vector3 Position { get; set; }
        public bool ForceDisableLight { get; set; }

        public int CrossroadID { get; internal set; }

        /// <summary>
        /// Indexed by local path index and holding global path indices, read by GetPathIndex and
        /// GetGlobalPath. As a native container it needs Dispose.
        /// </summary>
        public NativeList<int> TakenPaths { get; internal set; }
        public PathData TempPath { get; set; }

        internal int CrossroadIndex { get; set; }

        /// <summary>
        /// Exactly two nodes make a plain road, and any other count, including 0 or 1, is an
        /// intersection. StraightRoad therefore reduces to NodeCount == 2, and lights need at least
        /// three nodes with ForceDisableLight unset.
        /// </summary>
        public bool Intersection => NodeCount != 2;
        public int NodeCount => Nodes.Count;
        public bool StraightRoad => !Intersection || NodeCount == 2;
        public bool LightCrossroad => NodeCount >= 3;
        public bool TrafficLightEnabled => LightCrossroad && !ForceDisableLight;

        /// <summary>
        /// Hashing and equality use only CrossroadID, so segments with the same ID act as one key
        /// in hashed collections, whatever their nodes are.
        /// </summary>
        public override int GetHashCode()
        {
            return CrossroadID;
        }

        public bool Equals(RuntimeSegmentCustom other)
        {
            return CrossroadID == other.CrossroadID;
        }

        /// <summary>
        /// Appends one TrafficNodeData per setting and copies its paths into AllPaths, giving each
        /// node its range of local path indices. A node with null Paths gets an empty range and
        /// logs an error unless ignoreEmptyPaths is set. Example: path counts 2, 0 and 3 give the
        /// ranges [0,2), [2,2) and [2,5). The list needs at least one entry, since later steps read
        /// the first node.
        /// </summary>
        public void AddNodes(List<RoadSceneUtils.NodeSettings> nodeList, bool ignoreEmptyPaths = false)
        {
            int hardPathIndexCounter = 0;

            for (int nodeIndex = 0; nodeIndex < nodeList.Count; nodeIndex++)
            {
                var node = nodeList[nodeIndex];

                var nodeData = new TrafficNodeData(this, nodeIndex, node);
                Nodes.Add(nodeData);

                nodeData.MinLocalPathIndex = hardPathIndexCounter;

                if (node.Paths != null)
                {
                    for (int i = 0; i < node.Paths.Count; i++)
                    {
                        var path = node.Paths[i];
                        var pathData = new PathData(path, hardPathIndexCounter++);

                        AllPaths.Add(pathData);
                    }
                }
                else if (!ignoreEmptyPaths)
                {
                    Debug.LogError($"Attempt to add node {nodeIndex} with null paths");
                }

                nodeData.MaxLocalPathIndex = hardPathIndexCounter;
            }

            // A zero Position means none was set. With three or more nodes the node positions are
            // averaged. With two nodes, the middle waypoint (index Count / 2, e.g. 2 of 5) of each
            // node's first path is averaged, falling back to one path's midpoint or to the
            // midpoint of the two nodes. A single node gives its own position.
            if (Position == default)
            {
                if (nodeList.Count >= 3)
                {
                    for (int i = 0; i < nodeList.Count; i++)
                    {
                        Position += nodeList[i].Position;
                    }

                    Position /= (float)nodeList.Count;
                }
                else if (nodeList.Count == 2)
                {
                    RoadSceneUtils.PathData pathA = null;
                    RoadSceneUtils.PathData pathB = null;

                    if (nodeList[0].Paths?.Count > 0)
                    {
                        pathA = nodeList[0].Paths[0];
                    }

                    if (nodeList[1].Paths?.Count > 0)
                    {
                        pathB = nodeList[1].Paths[0];
                    }

                    if (pathA != null && pathB != null)
                    {
                        var centerA = pathA.Waypoints[pathA.Waypoints.Count / 2];
                        var centerB = pathB.Waypoints[pathB.Waypoints.Count / 2];

                        Position = (centerA + centerB) / 2;
                    }
                    else if (pathA != null)
                    {
                        Position = pathA.Waypoints[pathA.Waypoints.Count / 2];
                    }
                    else if (pathB != null)
                    {
                        Position = pathB.Waypoints[pathB.Waypoints.Count / 2];
                    }
                    else
                    {
                        Position = (nodeList[0].Position + nodeList[1].Position) / 2f;
                    }
                }
                else
                {
                    Position = nodeList[0].Position;
                }
            }

            AddTrafficLights();
        }

        /// <summary>
        /// Replaces Nodes with new blank nodes, one per source, and then copies the sources into
        /// them. Because the new nodes start with LightIndex -1, light groups are assigned afresh.
        /// Paths are not touched.
        /// </summary>
        public void AddNodes(List<TrafficNodeData> nodes, bool inverse = false)
        {
            Nodes.Clear();

            for (int i = 0; i < nodes.Count; i++)
            {
                var nodeData = new TrafficNodeData();
                Nodes.Add(nodeData);
            }

            AddNodesNonAlloc(nodes, inverse);
        }

        /// <summary>
        /// Reuses the entries already in Nodes, which must number at least nodes.Count. LightIndex
        /// is not copied, so reused nodes keep their groups, and if the first node already has one,
        /// AddTrafficLights assigns nothing.
        /// </summary>
        public void AddNodesNonAlloc(List<TrafficNodeData> nodes, bool inverse = false)
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                Nodes[i].Init(this, i, nodes[i], inverse);
            }

            AddTrafficLights();
        }

        /// <summary>
        /// Appends one node's paths to AllPaths and numbers them from pathIndex. Passing pathIndex
        /// by ref lets calls for successive nodes produce adjacent ranges. It should equal
        /// AllPaths.Count on entry so that the indices match list positions.
        /// </summary>
        internal void AddPaths(TrafficNodeData node, List<PathData> paths, ref int pathIndex)
        {
            node.MinLocalPathIndex = pathIndex;

            for (int i = 0; i < paths.Count; i++)
            {
                var pathData = paths[i];
                AllPaths.Add(pathData);
                pathData.LocalPathIndex = pathIndex++;
            }

            node.MaxLocalPathIndex = pathIndex;
        }

        /// <summary>
        /// Inserts a path at the end of the node's range and shifts every later node up by one.
        /// Example: with A [0,2) and B [2,5), adding to A gives the path index 2 and inserts it at
        /// 2. B moves to [3,6), and its paths, now at positions 3 to 5, are renumbered 3 to 5; A
        /// becomes [0,3). For the last node the path is simply appended.
        /// </summary>
        public void AddPath(TrafficNodeData node, PathData pathData)
        {
            var tempNode = GetNodeIndex(node);

            pathData.LocalPathIndex = node.MaxLocalPathIndex;

            if (tempNode == NodeCount - 1)
            {
                AllPaths.Add(pathData);
            }
            else
            {
                AllPaths.Insert(node.MaxLocalPathIndex, pathData);

                for (int i = tempNode + 1; i < NodeCount; i++)
                {
                    var nextNode = Nodes[i];

                    nextNode.MinLocalPathIndex++;
                    nextNode.MaxLocalPathIndex++;

                    for (int j = nextNode.MinLocalPathIndex; j < nextNode.MaxLocalPathIndex; j++)
                    {
                        AllPaths[j].LocalPathIndex++;
                    }
                }
            }

            node.MaxLocalPathIndex++;
        }

        /// <summary>
        /// Rebuilds each node's Paths from a flat list, discarding any earlier ones. Each path goes
        /// to the node nearest (by squared distance) to its first waypoint, with ties going to the
        /// earlier node, so nodeList must not be empty. Nodes with several paths and more than one
        /// lane then sort their paths nearest first before AddNodes runs.
        /// </summary>
        public void AddNodesRaw(List<RoadSceneUtils.NodeSettings> nodeList, List<RoadSceneUtils.PathData> allPaths)
        {
            for (int i = 0; i < nodeList.Count; i++)
            {
                nodeList[i].Paths = new List<RoadSceneUtils.PathData>();
            }

            for (int i = 0; i < allPaths.Count; i++)
            {
                RoadSceneUtils.NodeSettings minNodeSettings = null;
                var minDistance = float.MaxValue;
                var waypointPos = allPaths[i].Waypoints[0];

                for (int j = 0; j < nodeList.Count; j++)
                {
                    var distance = Vector3.SqrMagnitude(nodeList[j].Position - waypointPos);

                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        minNodeSettings = nodeList[j];
                    }
                }

                minNodeSettings.Paths.Add(allPaths[i]);
            }

            for (int i = 0; i < nodeList.Count; i++)
            {
                if (nodeList[i].Paths.Count > 1 && nodeList[i].Settings.LaneCount > 1)
                {
                    nodeList[i].Paths = nodeList[i].Paths.OrderBy(a => Vector3.SqrMagnitude(nodeList[i].Position - a.Waypoints[0])).ToList();
                }
            }

            AddNodes(nodeList);
        }

        /// <summary>
        /// Chains pedestrian nodes through the points, each linked to the previous one. A crossing
        /// keeps only the first and last point. End nodes store the LocalNodeIndex of the node that
        /// GetClosestNode returns, and interior nodes store -1. Every node uses crosswalkShapeType,
        /// even when crossing is false.
        /// </summary>
        public void AddPedestrianNodes(List<Vector3> points, bool crossing = false, float width = 1f, float height = 2f, NodeShapeType crosswalkShapeType = NodeShapeType.TwoWay)
        {
            if (crossing && points.Count > 2)
            {
                var oldPoints = points;

                points = new List<Vector3>
                {
                    oldPoints[0],
                    oldPoints[oldPoints.Count - 1],
                };
            }

            PedestrianNodeData prevNode = null;

            for (int i = 0; i < points.Count; i++)
            {
                bool endnode = i == 0 || i == points.Count - 1;

                var nodeData = CreatePedestrianNode(points[i], width, height, crosswalkShapeType, endnode);

                if (prevNode != null)
                {
                    nodeData.ConnectPrevious(prevNode);
                }

                prevNode = nodeData;
            }
        }

        /// <summary>
        /// Builds the same chain from the components' transform positions, setting Previous and
        /// Next directly. crosswalkShapeType applies only when crossing is true, and otherwise
        /// nodes are OneWay.
        /// </summary>
        public void AddPedestrianNodes<T>(List<T> nodes, bool crossing = false, float width = 1f, float height = 2f, NodeShapeType crosswalkShapeType = NodeShapeType.TwoWay) where T : MonoBehaviour
        {
            if (crossing && nodes.Count > 2)
            {
                var oldPoints = nodes;

                nodes = new List<T>
                {
                    oldPoints[0],
                    oldPoints[oldPoints.Count - 1],
                };
            }

            PedestrianNodeData prevNode = null;

            for (int i = 0; i < nodes.Count; i++)
            {
                bool endnode = i == 0 || i == nodes.Count - 1;

                var nodeType = crossing ? crosswalkShapeType : NodeShapeType.OneWay;

                var nodeData = CreatePedestrianNode(nodes[i].transform.position, width, height, nodeType, endnode);

                if (prevNode != null)
                {
                    nodeData.Previous = prevNode;
                    prevNode.Next = nodeData;
                }

                prevNode = nodeData;
            }
        }

        public PedestrianNodeData CreatePedestrianNode(Vector3 position, float width, float height = 2f, NodeShapeType nodeShapeType = NodeShapeType.OneWay, bool endNode = false)
        {
            PedestrianNodeData newDataNode = new PedestrianNodeData();
            return CreatePedestrianNodeNonAlloc(newDataNode, position, width, height, nodeShapeType, endNode);
        }

        /// <summary>
        /// Fills a node supplied by the caller and appends it to PedestrianNodes, so passing the
        /// same node twice lists it twice.
        /// </summary>
        public PedestrianNodeData CreatePedestrianNodeNonAlloc(PedestrianNodeData pedestrianNode, Vector3 position, float width, float height = 2f, NodeShapeType nodeShapeType = NodeShapeType.OneWay, bool endNode = false)
        {
            int customData = -1;
            if (endNode)
            {
                customData = this.GetClosestNode(position, false).LocalNodeIndex;
            }

            pedestrianNode.Owner = this;
            pedestrianNode.Position = position;
            pedestrianNode.ConnectedNodeIndex = customData;
            pedestrianNode.NodeShapeType = nodeShapeType;

            pedestrianNode.Width = width;
            pedestrianNode.Height = height;

            PedestrianNodes.Add(pedestrianNode);

            return pedestrianNode;
        }

        /// <summary>
        /// An out-of-range index gives null, so a pedestrian node's ConnectedNodeIndex of -1 makes
        /// GetConnectedNode return null.
        /// </summary>
        public TrafficNodeData GetNode(int nodexIndex)
        {
            if (nodexIndex >= 0 && Nodes.Count > nodexIndex)
            {
                return Nodes[nodexIndex];
            }

            return null;
        }

        public TrafficNodeData GetConnectedNode(PedestrianNodeData nodeData)
        {
            return GetNode(nodeData.ConnectedNodeIndex);
        }

        public int GetNodeIndex(TrafficNodeData node)
        {
            return Nodes.IndexOf(node);
        }

        /// <summary>
        /// Local indices look up TakenPaths, not AllPaths. GetGlobalPath returns the same value.
        /// </summary>
        public int GetPathIndex(int localPathIndex)
        {
            return TakenPaths[localPathIndex];
        }

        public bool HasLocalPathIndex(TrafficNodeData nodeData, int localPathIndex)
        {
            return nodeData.MinLocalPathIndex <= localPathIndex && localPathIndex < nodeData.MaxLocalPathIndex;
        }

        public int GetPathIndex(PathData pathData)
        {
            return TakenPaths[pathData.LocalPathIndex];
        }

        public int GetGlobalPath(int localPathIndex)
        {
            return TakenPaths[localPathIndex];
        }

        public int GetPathCount(TrafficNodeData nodeData)
        {
            return nodeData.MaxLocalPathIndex - nodeData.MinLocalPathIndex;
        }

        /// <summary>
        /// Removes the first entry equal to the global index, and the entries after it move down
        /// one place. Later local indices therefore map to different global paths. Returns false
        /// when the value is absent.
        /// </summary>
        public bool RemoveGlobalPath(int globalPathIndex)
        {
            var tempIndex = TakenPaths.IndexOf(globalPathIndex);

            if (tempIndex >= 0)
            {
                TakenPaths.RemoveAt(tempIndex);
                return true;
            }

            return false;
        }

        public void Dispose()
        {
            TakenPaths.Dispose();
        }

        public PathData GetPathData(int localPathIndex)
        {
            return AllPaths[localPathIndex];
        }

        public void AddLightContainer(SharedLightStateContainer lightStateContainer)
        {
            LightStateContainer = lightStateContainer;
        }

        /// <summary>
        /// Unlinks the pedestrian nodes from one another and clears the crosswalk references on the
        /// nodes returned by GetNodes before emptying the list.
        /// </summary>
        public void DestroyPedestrianNodes()
        {
            for (int i = 0; i < PedestrianNodes.Count; i++)
            {
                PedestrianNodes[i].Next = null;
                PedestrianNodes[i].Previous = null;
                PedestrianNodes[i].CustomConnectedNodes = null;
            }

            foreach (var nodeData in this.GetNodes())
            {
                nodeData.CrosswalkNodeLeft = null;
                nodeData.CrosswalkNodeRight = null;
            }

            PedestrianNodes.Clear();
        }

        /// <summary>
        /// Resets the segment for reuse. TakenPaths and CrossroadIndex are left as they are.
        /// </summary>
        public void Clear()
        {
            LightStateContainer = null;

            Nodes.Clear();
            PedestrianNodes.Clear();

            AllPaths.Clear();

            CrossroadID = 0;
            Position = default;
            ForceDisableLight = false;
            TempPath = null;
        }

        /// <summary>
        /// Gives the first node group 0, then sets each other node's group from the angle between
        /// the first node's forward and the direction from that node to the first node. Under 20 or
        /// over 160 degrees, roughly along that axis, gives group 0; anything else, e.g. about 90
        /// degrees, gives group 1. It returns early if the first node already has a group, and
        /// nodes that already have one keep it.
        /// </summary>
        void AddTrafficLights()
        {
            var firstNode = Nodes[0];

            if (firstNode.LightIndex != -1)
                return;

            int lightIndex = 0;

            firstNode.LightIndex = lightIndex;

            for (int i = 1; i < Nodes.Count; i++)
            {
                var nextNode = Nodes[i];

                var diffVector = Vector3.Normalize(firstNode.Position - nextNode.Position);

                var angle = Vector3.Angle(firstNode.Forward, diffVector);

                if (angle > 180f)
                    angle -= 180f;

                int parity = angle < 20f || angle > 160f
                    ? lightIndex
                    : ((lightIndex + 1) % 2);

                if (nextNode.LightIndex == -1)
                    nextNode.LightIndex = parity;
            }
        }
    }

    /// <summary>
    /// Carries a segment on a GameObject together with a stored Position. The parent overloads add
    /// the component to the parent, and the first one takes the parent's position without moving
    /// it. The name overload creates a new GameObject and moves its transform to the position.
    /// </summary>
    public class RuntimeSegmentCustomView : MonoBehaviour
    {
        public Vector3 Position;
        public RuntimeSegmentCustom RuntimeSegmentCustom;

        public static RuntimeSegmentCustomView GetView(RuntimeSegmentCustom data, GameObject parent)
        {
            return GetView(data, parent, parent.transform.position);
        }

        public static RuntimeSegmentCustomView GetView(RuntimeSegmentCustom data, GameObject parent, Vector3 position)
        {
            var view = parent.AddComponent<RuntimeSegmentCustomView>();
            view.RuntimeSegmentCustom = data;
            view.Position = position;
            return view;
        }

        public static RuntimeSegmentCustomView GetView(RuntimeSegmentCustom data, Vector3 position, string name)
        {
            var go = new GameObject(name);

            var view = go.AddComponent<RuntimeSegmentCustomView>();
            view.transform.position = position;
            view.Position = position;

            view.RuntimeSegmentCustom = data;

            return view;
        }
    }
}
