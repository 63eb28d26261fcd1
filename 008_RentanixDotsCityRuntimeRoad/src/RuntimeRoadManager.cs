/*
 * Listens to the custom road manager. For each added segment data it builds a scene hierarchy of
 * traffic and pedestrian node objects and pairs each new node with an unmerged node of an earlier
 * segment that shares its entities. It then records the segment and raises OnSegmentAdded. On
 * removal it raises OnSegmentRemoved, unpairs the partners, forgets the nodes and destroys the
 * hierarchy. The node-to-data maps let scene nodes be turned back into entities through the road
 * manager, and those lookups drive the pairing.
 */
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.Gameplay.Road;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.RuntimeRoad
{
    /// <summary>
    /// The runtime road segments in the scene: for each segment the road manager puts into the
    /// world it places a scene segment (a RoadSegment with its TrafficNodes, Paths and
    /// PedestrianNodes) and raises OnSegmentAdded; when the segment leaves the world it raises
    /// OnSegmentRemoved and takes the scene segment away. A node lying on a node of a segment
    /// placed before it (they share their entities) is merged with it.
    /// </summary>
    public class RuntimeRoadManager : MonoBehaviour
    {
        /// <summary>
        /// Source of the segment add and remove events and of the entities behind node data.
        /// </summary>
        [SerializeField] private RuntimeRoadManagerCustom roadManager;

        public event Action<RuntimeSegment> OnSegmentAdded = segment => { };
        public event Action<RuntimeSegment> OnSegmentRemoved = segment => { };

        public IReadOnlyList<RuntimeSegment> Segments => segments;

        private readonly List<RuntimeSegment> segments = new List<RuntimeSegment>();
        /// <summary>
        /// Reference equality keeps each data object mapped to its own scene segment, even if two
        /// data objects compare equal.
        /// </summary>
        private readonly Dictionary<RuntimeSegmentCustom, RuntimeSegment> placed = new Dictionary<RuntimeSegmentCustom, RuntimeSegment>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// These maps turn scene nodes back into their data for entity lookups; a node missing from
        /// them resolves to Entity.Null.
        /// </summary>
        private readonly Dictionary<TrafficNode, TrafficNodeData> trafficNodes = new Dictionary<TrafficNode, TrafficNodeData>();
        private readonly Dictionary<PedestrianNode, PedestrianNodeData> pedestrianNodes = new Dictionary<PedestrianNode, PedestrianNodeData>();

        private void Awake()
        {
            // The handlers subscribe in Awake, so segment events reach this object only from then
            // on.
            roadManager.OnAdded += Place;
            roadManager.OnRemoved += Remove;
        }

        public Entity TryToGetEntity(PedestrianNode node)
        {
            return pedestrianNodes.TryGetValue(node, out var data) ? roadManager.GetPedestrianEntity(data) : Entity.Null;
        }

        /// <summary>
        /// The lane node entity of a right (departing) lane, or with rightSide false of an
        /// external (arriving) one.
        /// </summary>
        public Entity TryToGetEntity(TrafficNode node, bool rightSide, int laneIndex)
        {
            // rightSide is inverted into the road manager's external flag, so rightSide true asks
            // for the non-external lane.
            return trafficNodes.TryGetValue(node, out var data) ? roadManager.GetLaneEntity(data, laneIndex, !rightSide) : Entity.Null;
        }

        /// <summary>
        /// Returns the node's current partner, or null when it is unmerged.
        /// </summary>
        public PedestrianNode TryToGetMergeNode(PedestrianNode node) => node.MergeNode;

        public TrafficNode TryToGetMergeNode(TrafficNode node) => node.MergeNode;

        private void Place(List<RuntimeSegmentCustom> added)
        {
            foreach (var data in added)
            {
                var segment = CreateSegment(data);

                // Pairing runs before this segment joins segments, so a node never pairs with a
                // node of its own segment.
                foreach (var node in segment.crossroadData.Keys.SelectMany(crossroad => crossroad.TrafficNodes))
                {
                    var lanes = LaneEntities(node);
                    // A candidate must be unmerged and share at least one lane entity;
                    // FirstOrDefault takes the earliest such node, or null.
                    node.MergeNode = segments.SelectMany(s => s.crossroadData.Keys).SelectMany(crossroad => crossroad.TrafficNodes)
                        .FirstOrDefault(other => other.MergeNode == null && LaneEntities(other).Intersect(lanes).Any());
                    // Merge links both ways, and with no partner it leaves MergeNode null. Because
                    // candidates must be unmerged, each node has at most one partner.
                    Merge(node, node.MergeNode);
                }

                foreach (var node in segment.pedestrianNodes)
                {
                    var entity = TryToGetEntity(node);
                    // Pedestrian nodes pair when both resolve to the same entity.
                    node.MergeNode = segments.SelectMany(s => s.pedestrianNodes).FirstOrDefault(other => other.MergeNode == null && TryToGetEntity(other) == entity);
                    Merge(node, node.MergeNode);
                }

                // Only from here is the segment visible through Segments and known to Remove.
                placed.Add(data, segment);
                segments.Add(segment);
                OnSegmentAdded(segment);
            }
        }

        private void Remove(List<RuntimeSegmentCustom> removed)
        {
            foreach (var data in removed)
            {
                // Data that was never placed, or was already removed, is skipped.
                if (!placed.Remove(data, out var segment))
                {
                    continue;
                }

                // The event is raised before the segment leaves the list, so handlers still find
                // it in Segments.
                OnSegmentRemoved(segment);
                segments.Remove(segment);

                foreach (var node in segment.crossroadData.Keys.SelectMany(crossroad => crossroad.TrafficNodes))
                {
                    // Clearing the partner's link frees it to pair with a later segment; the node
                    // itself goes away with the hierarchy.
                    Merge(node.MergeNode, null);
                    trafficNodes.Remove(node);
                }

                foreach (var node in segment.pedestrianNodes)
                {
                    Merge(node.MergeNode, null);
                    pedestrianNodes.Remove(node);
                }

                // Unity delays Destroy until after the current update, so the objects exist until
                // then.
                Destroy(segment.gameObject);
            }
        }

        /// <summary>
        /// Either side may be null, and Merge(x, null) clears x's link.
        /// </summary>
        private static void Merge(TrafficNode node, TrafficNode partner)
        {
            if (node != null)
            {
                node.MergeNode = partner;
            }

            if (partner != null)
            {
                partner.MergeNode = node;
            }
        }

        private static void Merge(PedestrianNode node, PedestrianNode partner)
        {
            if (node != null)
            {
                node.MergeNode = partner;
            }

            if (partner != null)
            {
                partner.MergeNode = node;
            }
        }

        private List<Entity> LaneEntities(TrafficNode node)
        {
            var entities = new List<Entity>();
            // IterateAllLanes reports external, which is turned into rightSide here and back again
            // in TryToGetEntity, so GetLaneEntity receives the same flag. An unknown node gives
            // Entity.Null for every lane.
            node.IterateAllLanes((laneIndex, external) => entities.Add(TryToGetEntity(node, !external, laneIndex)));
            return entities;
        }

        /// <summary>
        /// The scene objects of a runtime road segment: its crossroad with a traffic node per
        /// segment node (lanes, light, crosswalk ends) and its lane paths, and its pedestrian
        /// nodes linked as the segment links them.
        /// </summary>
        private RuntimeSegment CreateSegment(RuntimeSegmentCustom data)
        {
            var root = new GameObject($"Runtime Segment {data.CrossroadID}");
            root.transform.position = data.Position;
            var crossroad = root.AddComponent<TrafficLightCrossroad>();
            root.AddComponent<RoadSegment>();
            // With lights off the loop below creates no handlers, so every node's LightHandler
            // ends up null.
            var lights = data.TrafficLightEnabled ? data.LightStateContainer : null;

            for (int i = 0; lights != null && i < lights.LightCount; i++)
            {
                var handler = new GameObject($"Light {i}").AddComponent<TrafficLightHandler>();
                // Passing false keeps the handler's zero local pose, so it sits at the root.
                handler.transform.SetParent(root.transform, false);
                handler.LightStates = lights.GetLightStates(i);
                crossroad.LightHandlers.Add(handler);
            }

            crossroad.UniqueID = data.CrossroadID;

            // walkways[i] matches data.PedestrianNodes[i], and the IndexOf lookups below rely on
            // that order.
            var walkways = new PedestrianNode[data.PedestrianNodes.Count];

            for (int i = 0; i < walkways.Length; i++)
            {
                var nodeData = data.PedestrianNodes[i];
                var node = walkways[i] = new GameObject($"Pedestrian Node {i}").AddComponent<PedestrianNode>();
                node.transform.SetParent(root.transform, false);
                // The position is set after parenting and is a world position, so it does not
                // depend on where the root is.
                node.transform.position = nodeData.Position;
                node.PedestrianNodeType = nodeData.PedestrianNodeType;
                node.NodeShapeType = nodeData.NodeShapeType;
                node.ChanceToSpawn = nodeData.ChanceToSpawn;
                node.Weight = nodeData.Weight;
                node.CustomAchieveDistance = nodeData.CustomAchieveDistance;
                node.CanSpawnInView = nodeData.CanSpawnInView;
                node.MaxPathWidth = nodeData.Width;
                node.Height = nodeData.Height;
                node.HasMovementRandomOffset = nodeData.HasMovementRandomOffset;
                pedestrianNodes.Add(node, nodeData);
            }

            var nodes = new List<TrafficNode>();

            foreach (var nodeData in data.GetNodes())
            {
                var node = new GameObject($"Traffic Node {nodeData.LocalNodeIndex}").AddComponent<TrafficNode>();
                node.transform.SetParent(root.transform, false);
                node.transform.position = nodeData.Position;
                node.transform.rotation = nodeData.Rotation;
                node.TrafficNodeType = nodeData.NodeType;
                node.LaneCount = nodeData.LaneCount;
                node.LaneWidth = nodeData.LaneWidth;
                node.DividerWidth = nodeData.DividerWidth;
                node.LaneHandDirection = nodeData.LaneHandDirection;
                node.IsOneWay = nodeData.IsOneWay;
                node.IsEndOfOneWay = nodeData.IsEndOfOneWay;
                node.ChanceToSpawn = nodeData.ChanceToSpawn;
                node.Weight = nodeData.Weight;
                node.CustomAchieveDistance = nodeData.CustomAchieveDistance;
                node.TrafficLightCrossroad = crossroad;
                // An out-of-range LightIndex, such as -1, leaves the node without a light handler.
                node.LightHandler = nodeData.LightIndex >= 0 && nodeData.LightIndex < crossroad.LightHandlers.Count ? crossroad.LightHandlers[nodeData.LightIndex] : null;
                node.CrosswalkIndex = nodeData.CrosswalkIndex;
                // Crosswalk node data must be in data.PedestrianNodes; otherwise IndexOf returns
                // -1 and the array index throws.
                node.CrosswalkNodeRight = nodeData.CrosswalkNodeRight != null ? walkways[data.PedestrianNodes.IndexOf(nodeData.CrosswalkNodeRight)] : null;
                node.CrosswalkNodeLeft = nodeData.CrosswalkNodeLeft != null ? walkways[data.PedestrianNodes.IndexOf(nodeData.CrosswalkNodeLeft)] : null;
                trafficNodes.Add(node, nodeData);
                nodes.Add(node);
            }

            // Paths are built in a second pass because ConnectedNodeIndex may point to a node
            // created later. nodes must be in LocalNodeIndex order for these lookups.
            foreach (var node in nodes)
            {
                var nodeData = trafficNodes[node];

                foreach (var pathData in data.GetNodePaths(nodeData))
                {
                    var path = new GameObject($"Path {pathData.LocalPathIndex}").AddComponent<Path>();
                    // Each path sits under its source node with its local pose kept.
                    path.transform.SetParent(node.transform, false);
                    path.SourceLaneIndex = pathData.SourceLaneIndex;
                    path.ConnectedTrafficNode = nodes[pathData.ConnectedNodeIndex];
                    path.ConnectedLaneIndex = pathData.ConnectedLaneIndex;
                    path.WayPoints.AddRange(pathData.Waypoints);
                    path.SpeedLimit = pathData.SpeedLimit;
                    path.TrafficGroup = pathData.TrafficGroup;
                    (pathData.External ? node.ExternalPaths : node.Paths).Add(path);
                }
            }

            for (int i = 0; i < walkways.Length; i++)
            {
                var nodeData = data.PedestrianNodes[i];
                // Only crosswalk nodes get a connected traffic node.
                var trafficNode = nodeData.CrosswalkNode ? data.GetConnectedNode(nodeData) : null;
                walkways[i].ConnectedTrafficNode = trafficNode != null ? nodes[trafficNode.LocalNodeIndex] : null;
                Link(data, walkways, nodeData, nodeData.Next);
                Link(data, walkways, nodeData, nodeData.Previous);
                nodeData.CustomConnectedNodes?.ForEach(other => Link(data, walkways, nodeData, other));

                // The right crosswalk end is also linked to the left end, so the crossing itself
                // can be walked. Because Link works both ways, doing it from one end is enough.
                if (trafficNode != null && trafficNode.CrosswalkNodeRight == nodeData)
                {
                    Link(data, walkways, nodeData, trafficNode.CrosswalkNodeLeft);
                }
            }

            crossroad.TrafficNodes.AddRange(nodes);
            var segment = root.AddComponent<RuntimeSegment>();
            segment.pedestrianNodes = walkways;
            // Place and Remove read this map to walk the segment's crossroad and its traffic
            // nodes.
            segment.crossroadData.Add(crossroad, data);
            return segment;
        }

        /// <summary>
        /// Links two nodes of the segment both ways, as the road manager links their entities.
        /// </summary>
        private static void Link(RuntimeSegmentCustom data, PedestrianNode[] walkways, PedestrianNodeData node, PedestrianNodeData other)
        {
            // Null targets, nodes of other segments and links to itself are skipped.
            if (other == null || other.Owner != data || other == node)
            {
                return;
            }

            var from = walkways[data.PedestrianNodes.IndexOf(node)];
            var to = walkways[data.PedestrianNodes.IndexOf(other)];

            // The Contains checks stop duplicates when a pair is linked from both ends, for
            // example when A.Next is B and B.Previous is A.
            if (!from.DefaultConnectedPedestrianNodes.Contains(to))
            {
                from.DefaultConnectedPedestrianNodes.Add(to);
            }

            if (!to.DefaultConnectedPedestrianNodes.Contains(from))
            {
                to.DefaultConnectedPedestrianNodes.Add(from);
            }
        }
    }
}
