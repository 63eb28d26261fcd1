/*
 * Keeps an A* point graph in step with road segments added and removed at runtime. Each traffic
 * node of a segment's crossroads maps to two lists of graph nodes, one per lane side, indexed by
 * lane. A node that merges with an existing one shares that node's lists. Adding creates lane
 * nodes and then one-way path edges. Removing deletes or disconnects them and then drops the
 * bindings. Each change runs as a flushed A* work item and then raises OnGraphChanged.
 */
using Rentanix.DotsCity.RuntimeRoad;
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public class AstarTrafficRuntimeGraphModifier : AstarEntityGraphRuntimeModifierBase, IRuntimeGraph
    {
        /// <summary>
        /// The event starts with an empty handler, so it can be invoked without a null check.
        /// </summary>
        public event Action OnGraphChanged = () => { };

        /// <summary>
        /// Scratch list, cleared on every removal, of the traffic nodes that removal handled.
        /// </summary>
        private List<Gameplay.Road.TrafficNode> processNodes = new List<Gameplay.Road.TrafficNode>();
        /// <summary>
        /// The right map holds lane nodes whose external flag is false and the left map holds those
        /// where it is true. In both, the list position is the lane index.
        /// </summary>
        private Dictionary<Gameplay.Road.TrafficNode, List<CustomEntityNode>> sceneTrafficNodeBindingRight = new Dictionary<Gameplay.Road.TrafficNode, List<CustomEntityNode>>();
        private Dictionary<Gameplay.Road.TrafficNode, List<CustomEntityNode>> sceneTrafficNodeBindingLeft = new Dictionary<Gameplay.Road.TrafficNode, List<CustomEntityNode>>();

        protected override void AddSegment(RuntimeSegment segment)
        {
            var crossroadData = segment.crossroadData;

            var workItem = new Action(() =>
            {
                foreach (var data in crossroadData)
                {
                    var mergeableNodes = data.Key.TrafficNodes;

                    for (int i = 0; i < mergeableNodes.Count; i++)
                    {
                        var node = mergeableNodes[i];
                        var mergedNode = runtimeRoadManager.TryToGetMergeNode(node);
                        var graph = PointGraph;

                        // A merged node reuses the partner's lists with the sides swapped. Its
                        // left list is the partner's right list, so graph nodes are shared instead
                        // of duplicated. The partner must already be bound, or the indexer throws.
                        if (mergedNode != null)
                        {
                            sceneTrafficNodeBindingLeft.Add(node, sceneTrafficNodeBindingRight[mergedNode]);
                            sceneTrafficNodeBindingRight.Add(node, sceneTrafficNodeBindingLeft[mergedNode]);
                        }
                        else
                        {
                            sceneTrafficNodeBindingRight.Add(node, new List<CustomEntityNode>());
                            sceneTrafficNodeBindingLeft.Add(node, new List<CustomEntityNode>());

                            node.IterateAllLanes((laneIndex, external) =>
                            {
                                // The entity is fetched with the external flag negated, while the
                                // lane position uses it unchanged.
                                var entity = runtimeRoadManager.TryToGetEntity(node, !external, laneIndex);
                                var lanePosition = node.GetLanePosition(laneIndex, external);

                                // Nodes are appended in lane iteration order, which is what lets
                                // later code look them up by lane index.
                                var connectedNode = graph.AddNode<CustomEntityNode>(new CustomEntityNode(AstarPath.active) { Entity = entity }, PosToInt(lanePosition));

                                entityBinding.Add(entity, connectedNode);
                                entityBindingInversed.Add(connectedNode, entity);

                                if (!external)
                                {
                                    sceneTrafficNodeBindingRight[node].Add(connectedNode);
                                }
                                else
                                {
                                    sceneTrafficNodeBindingLeft[node].Add(connectedNode);
                                }
                            }, true, false);
                        }
                    }

                    // Paths are linked only after the first loop has filled the lists for every
                    // node of this crossroad.
                    for (int i = 0; i < mergeableNodes.Count; i++)
                    {
                        var node = mergeableNodes[i];

                        node.IterateAllPaths(path =>
                        {
                            var sourceLaneIndex = path.SourceLaneIndex;
                            var destinationLaneIndex = path.ConnectedLaneIndex;

                            // Each path links the source node's right-side lane node to the
                            // target's left-side lane node. The cost is PathLength cast to uint,
                            // which drops any fraction, so 12.7 becomes 12.
                            var nodeA = sceneTrafficNodeBindingRight[node][sourceLaneIndex];
                            var nodeB = sceneTrafficNodeBindingLeft[path.ConnectedTrafficNode][destinationLaneIndex];

                            CustomEntityNode.Connect(nodeA, nodeB, (uint)path.PathLength, Pathfinding.OffMeshLinks.Directionality.OneWay);
                        }, false);
                    }
                }
            });

            // The work item is flushed before OnGraphChanged, so listeners see the finished graph.
            AstarPath.active.AddWorkItem(workItem);
            AstarPath.active.FlushWorkItems();

            OnGraphChanged();
        }

        protected override void RemoveSegment(RuntimeSegment segment)
        {
            processNodes.Clear();

            var crossroadData = segment.crossroadData;

            var myWorkItem = new Action(() =>
            {
                foreach (var data in crossroadData)
                {
                    var mergeableNodes = data.Key.TrafficNodes;

                    for (int i = 0; i < mergeableNodes.Count; i++)
                    {
                        var sourceNode = mergeableNodes[i];
                        var mergedNode = runtimeRoadManager.TryToGetMergeNode(sourceNode);
                        var graph = PointGraph;

                        processNodes.Add(sourceNode);

                        // An unmerged node owns its lane nodes. Each one is removed from the graph
                        // and from both maps, and the entity is read from the inverse map before
                        // that entry is deleted.
                        if (mergedNode == null)
                        {
                            sourceNode.IterateAllLanes((laneIndex, external) =>
                            {
                                CustomEntityNode node = null;

                                if (!external)
                                {
                                    node = sceneTrafficNodeBindingRight[sourceNode][laneIndex];
                                }
                                else
                                {
                                    node = sceneTrafficNodeBindingLeft[sourceNode][laneIndex];
                                }

                                graph.RemoveNode(node);
                                entityBinding.Remove(entityBindingInversed[node]);
                                entityBindingInversed.Remove(node);
                            }, true, false);
                        }
                        else
                        {
                            // A merged node's lane nodes are shared with its partner and stay in
                            // place. Only paths that lead back into this same node are
                            // disconnected.
                            sourceNode.IterateAllPaths(path =>
                            {
                                if (path.ConnectedTrafficNode == sourceNode)
                                {
                                    var nodeA = sceneTrafficNodeBindingRight[sourceNode][path.SourceLaneIndex];
                                    var nodeB = sceneTrafficNodeBindingLeft[sourceNode][path.ConnectedLaneIndex];
                                    CustomEntityNode.Disconnect(nodeA, nodeB);
                                }
                            }, false);
                        }
                    }
                }

                // Bindings are removed only after every crossroad has been handled, so lookups
                // inside the loop still find their lists.
                for (int i = 0; i < processNodes.Count; i++)
                {
                    sceneTrafficNodeBindingRight.Remove(processNodes[i]);
                    sceneTrafficNodeBindingLeft.Remove(processNodes[i]);
                }
            });

            AstarPath.active.AddWorkItem(myWorkItem);
            AstarPath.active.FlushWorkItems();

            OnGraphChanged();
        }
    }
}
