/*
 * Mirrors runtime road segments into the A* point graph for pedestrians. Adding a segment creates
 * or reuses one graph node per pedestrian node, keyed by the node's entity, then links the nodes
 * with one-way connections weighted by squared distance. Removing a segment deletes nodes that
 * were not merged elsewhere and cuts crosswalk links that no longer hold. Both edits run as A*
 * work items that are flushed at once, after which OnGraphChanged fires so services recalculate
 * their targets.
 */
using Pathfinding;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.Gameplay.Road;
using System;
using System.Collections.Generic;
using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public class AstarPedestrianRuntimeGraphModifier : AstarEntityGraphRuntimeModifierBase, IRuntimeGraph
    {
        /// <summary>
        /// The empty default handler lets the event be raised without a null check.
        /// </summary>
        public event Action OnGraphChanged = () => { };

        private Dictionary<PedestrianNode, CustomEntityNode> sceneNodeBinding = new Dictionary<PedestrianNode, CustomEntityNode>();
        /// <summary>
        /// Scratch list of nodes whose scene binding is dropped at the end of a removal; it is
        /// cleared before each removal.
        /// </summary>
        private List<PedestrianNode> processNodes = new List<PedestrianNode>();

        protected override void AddSegment(RuntimeSegment segment)
        {
            var pedestrianNodes = segment.pedestrianNodes;

            // AddWorkItem queues the edit to run while pathfinding is not reading the graph.
            // FlushWorkItems below runs it before this method returns.
            AstarPath.active.AddWorkItem(() =>
            {
                for (int i = 0; i < pedestrianNodes.Length; i++)
                {
                    var pedestrianNode = pedestrianNodes[i];
                    var entity = runtimeRoadManager.TryToGetEntity(pedestrianNode);

                    var pointGraph = PointGraph;
                    CustomEntityNode graphNode = null;

                    // An entity already bound by an earlier segment reuses its graph node instead
                    // of getting a second one.
                    if (entityBinding.ContainsKey(entity))
                    {
                        graphNode = entityBinding[entity];
                        // Dictionary.Add throws if this pedestrian node is already in
                        // sceneNodeBinding.
                        sceneNodeBinding.Add(pedestrianNode, graphNode);
                    }
                    else
                    {
                        graphNode = pointGraph.AddNode<CustomEntityNode>(new CustomEntityNode(AstarPath.active) { Entity = entity }, PosToInt(pedestrianNode.transform.position));
                        entityBinding.Add(entity, graphNode);
                        entityBindingInversed.Add(graphNode, entity);
                        sceneNodeBinding.Add(pedestrianNode, graphNode);
                    }
                }

                // Connections are made in a second pass, so every node of the segment is bound
                // before any lookup. A connected node outside the segment must already be in
                // sceneNodeBinding, or the lookup throws.
                for (int i = 0; i < pedestrianNodes.Length; i++)
                {
                    var node = pedestrianNodes[i];
                    var sourceGraphNode = sceneNodeBinding[node];

                    node.IterateConnectedNodes(connectedNode =>
                    {
                        var destinationNode = sceneNodeBinding[connectedNode];
                        var directionality = Pathfinding.OffMeshLinks.Directionality.OneWay;

                        // Each link runs from source to destination only, so a link back exists
                        // only if the connected node also lists this one.
                        GraphNode.Connect(sourceGraphNode, destinationNode, GetCost(node.transform.position, connectedNode.transform.position), directionality);
                    });
                }
            });

            AstarPath.active.FlushWorkItems();
            OnGraphChanged();
        }

        protected override void RemoveSegment(RuntimeSegment segment)
        {
            processNodes.Clear();

            var pedestrianNodes = segment.pedestrianNodes;

            AstarPath.active.AddWorkItem(() =>
            {
                for (int i = 0; i < pedestrianNodes.Length; i++)
                {
                    var pedestrianNode = pedestrianNodes[i];
                    // An unmerged node is removed from the graph and from both entity maps. A
                    // merged node keeps its graph node, and if it has no crosswalk, only its scene
                    // binding is dropped.
                    var mergedNode = runtimeRoadManager.TryToGetMergeNode(pedestrianNode);

                    var pointGraph = PointGraph;
                    var graphNode = sceneNodeBinding[pedestrianNode];

                    processNodes.Add(pedestrianNode);

                    if (mergedNode == null)
                    {
                        pointGraph.RemoveNode(graphNode);

                        entityBinding.Remove(entityBindingInversed[graphNode]);
                        entityBindingInversed.Remove(graphNode);
                    }
                    else if (mergedNode.GetCrosswalk() != null)
                    {
                        // The modulo picks the other crosswalk node: index 0 gives 1, and 1 gives
                        // 0.
                        var index = (mergedNode.GetCrosswalk().GetCrosswalkNodeIndex(mergedNode) + 1) % 2;
                        PedestrianNode newNeighbour = mergedNode.GetCrosswalk().GetCrosswalkNode(index);

                        // neighbourNode stays null when the opposite crosswalk node is unbound,
                        // and then no link is cut.
                        sceneNodeBinding.TryGetValue(newNeighbour, out CustomEntityNode neighbourNode);
                        var connections = graphNode.connections;

                        for (int j = 0; j < connections.Length; j++)
                        {
                            var connection = connections[j];
                            CustomEntityNode neighbourConnectionNode = connection.node as CustomEntityNode;
                            bool checkDisconnect = false;

                            if (entityBindingInversed.TryGetValue(neighbourConnectionNode, out Entity entity))
                            {
                                var node = entityBinding[entity];

                                // A link to the opposite crosswalk node is cut only when the
                                // merged node has no double connection to it; every other link is
                                // kept.
                                if (neighbourNode != null && node == neighbourNode)
                                {
                                    if (mergedNode.HasDoubleConnection(newNeighbour))
                                    {
                                        checkDisconnect = false;
                                    }
                                    else
                                    {
                                        checkDisconnect = true;
                                    }
                                }
                            }

                            if (checkDisconnect)
                            {
                                GraphNode.Disconnect(graphNode, neighbourConnectionNode);
                            }
                        }
                    }
                }

                // Scene bindings are removed after the loop, so lookups inside it still find every
                // node of the segment.
                for (int i = 0; i < processNodes.Count; i++)
                {
                    sceneNodeBinding.Remove(processNodes[i]);
                }
            });

            // Flushing before raising OnGraphChanged lets recalculation see the updated graph.
            AstarPath.active.FlushWorkItems();
            OnGraphChanged();
        }
    }
}
