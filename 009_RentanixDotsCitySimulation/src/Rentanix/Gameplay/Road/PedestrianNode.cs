using Rentanix.DotsCity.Events.Authoring;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// A walkway node in the scene. Each link goes one way, from this node to a node it lists; a
    /// two-way link is listed at both ends. A crosswalk node belongs to the traffic node whose
    /// road it crosses (ConnectedTrafficNode), which holds it as one of its two crosswalk ends.
    /// </summary>
    public class PedestrianNode : MonoBehaviour
    {
        /// <summary>
        /// Bakes the node as the runtime road manager makes pedestrian nodes, with its links (each
        /// weighted by the linked node's weight) and the baking data that the node conversion
        /// systems complete: its crosswalk's traffic node, light and segment, and its merge
        /// partner.
        /// </summary>
        private class PedestrianNodeBaker : Baker<PedestrianNode>
        {
            public override void Bake(PedestrianNode authoring)
            {
                var entity = GetEntity(TransformUsageFlags.Dynamic);
                var connections = new List<NodeConnectionDataElement>();
                var sumWeight = 0f;

                authoring.IterateConnectedNodes(node =>
                {
                    sumWeight += node.Weight;
                    var subNodes = authoring.SubNodeLinks.Find(link => link.TargetNode == node);
                    var connected = subNodes != null && subNodes.Points.Count > 0 ? CreateSubNodes(authoring, entity, subNodes) : GetEntity(node, TransformUsageFlags.Dynamic);
                    connections.Add(new NodeConnectionDataElement { ConnectedEntity = connected, SumWeight = sumWeight });
                });

                AddComponent(entity, new NodeSettingsComponent
                {
                    NodeType = authoring.PedestrianNodeType,
                    NodeShapeType = authoring.NodeShapeType,
                    ChanceToSpawn = authoring.ChanceToSpawn,
                    Weight = authoring.Weight,
                    SumWeight = sumWeight,
                    CustomAchieveDistance = authoring.CustomAchieveDistance,
                    CanSpawnInView = authoring.CanSpawnInView,
                    MaxPathWidth = authoring.MaxPathWidth,
                    Height = authoring.Height,
                    HasMovementRandomOffset = authoring.HasMovementRandomOffset ? 1 : 0,
                });
                if (authoring.PedestrianNodeType == PedestrianNodeType.TriggerSingle || authoring.PedestrianNodeType == PedestrianNodeType.TriggerLoop)
                {
                    AddComponent<TriggerNodeValidationTag>(entity);
                }

                AddComponent(entity, new NodeCapacityComponent { MaxAvailableCount = -1 });
                var crosswalk = authoring.GetCrosswalk();
                AddComponent(entity, new NodeLightSettingsComponent { LightEntity = Entity.Null, CrosswalkIndex = -1, HasCrosswalk = crosswalk != null });
                var segment = authoring.GetComponentInParent<RoadSegment>(true);

                AddComponent(entity, new PedestrianNodeBakingData
                {
                    LightEntity = GetEntity(authoring.LightHandler, TransformUsageFlags.None),
                    TrafficNodeScopeEntity = GetEntity(crosswalk, TransformUsageFlags.None),
                    CrossroadEntity = GetEntity(segment, TransformUsageFlags.None),
                    PedestrianNodeInstanceId = authoring.GetInstanceID(),
                    Position = (float3)authoring.transform.position,
                });

                if (authoring.MergeNode != null)
                {
                    AddComponent(entity, new PedestrianNodeMergeBakingData { MergeEntity = GetEntity(authoring.MergeNode, TransformUsageFlags.Dynamic) });
                }

                var buffer = AddBuffer<NodeConnectionDataElement>(entity);

                foreach (var connection in connections)
                {
                    buffer.Add(connection);
                }
            }

            /// <summary>
            /// The sub nodes of the link to the link's target: walkway nodes on its points, each
            /// linked on to the next (the last to the target) and, when two-way, back; the first one.
            /// </summary>
            private Entity CreateSubNodes(PedestrianNode authoring, Entity source, SubNodeLink link)
            {
                var target = GetEntity(link.TargetNode, TransformUsageFlags.Dynamic);
                var subNodes = new Entity[link.Points.Count];

                for (int i = 0; i < subNodes.Length; i++)
                {
                    subNodes[i] = CreateAdditionalEntity(TransformUsageFlags.ManualOverride);
                }

                for (int i = 0; i < subNodes.Length; i++)
                {
                    var subNode = subNodes[i];
                    var next = i + 1 < subNodes.Length ? subNodes[i + 1] : target;
                    var previous = i > 0 ? subNodes[i - 1] : source;
                    var nextWeight = next == target ? link.TargetNode.Weight : authoring.Weight;
                    var sumWeight = link.Oneway ? nextWeight : nextWeight + authoring.Weight;
                    AddComponent(subNode, LocalTransform.FromPositionRotation(link.Points[i], quaternion.identity));
                    AddComponent<LocalToWorld>(subNode);
                    AddComponent(subNode, new NodeSettingsComponent
                    {
                        NodeType = PedestrianNodeType.Walkway,
                        Weight = authoring.Weight,
                        SumWeight = sumWeight,
                        MaxPathWidth = authoring.MaxPathWidth,
                        Height = authoring.Height,
                        HasMovementRandomOffset = authoring.HasMovementRandomOffset ? 1 : 0,
                    });
                    AddComponent(subNode, new NodeCapacityComponent { MaxAvailableCount = -1 });
                    AddComponent(subNode, new NodeLightSettingsComponent { LightEntity = Entity.Null, CrosswalkIndex = -1 });
                    AddComponent(subNode, new PedestrianSubNodeBakingData { SourceEntity = source, TargetEntity = target, Last = next == target, Oneway = link.Oneway });
                    var connections = AddBuffer<NodeConnectionDataElement>(subNode);
                    connections.Add(new NodeConnectionDataElement { ConnectedEntity = next, SumWeight = nextWeight });

                    if (!link.Oneway)
                    {
                        connections.Add(new NodeConnectionDataElement { ConnectedEntity = previous, SumWeight = sumWeight });
                    }
                }

                return subNodes[0];
            }
        }

        public PedestrianNodeType PedestrianNodeType = PedestrianNodeType.Walkway;
        public NodeShapeType NodeShapeType;
        public float ChanceToSpawn = 1f;
        public float Weight = 1f;
        public float CustomAchieveDistance;
        public bool CanSpawnInView;
        public float MaxPathWidth = 1f;
        public float Height = 2f;
        public bool HasMovementRandomOffset = true;

        /// <summary>
        /// The light a crosswalk node waits for, or none.
        /// </summary>
        public TrafficLightHandler LightHandler;

        /// <summary>
        /// The points a link to one of the connected nodes passes through (its sub nodes); a
        /// one-way link's sub nodes lead only towards the target.
        /// </summary>
        [Serializable]
        public class SubNodeLink
        {
            public PedestrianNode TargetNode;
            public List<Vector3> Points = new List<Vector3>();
            public bool Oneway;
        }

        public List<SubNodeLink> SubNodeLinks = new List<SubNodeLink>();

        public List<PedestrianNode> DefaultConnectedPedestrianNodes = new List<PedestrianNode>();
        public TrafficNode ConnectedTrafficNode;

        /// <summary>
        /// The node of a neighbouring segment lying on this one; baking keeps one of the two.
        /// </summary>
        public PedestrianNode MergeNode;

        public void IterateConnectedNodes(Action<PedestrianNode> callback)
        {
            for (int i = 0; i < DefaultConnectedPedestrianNodes.Count; i++)
            {
                if (DefaultConnectedPedestrianNodes[i])
                {
                    callback(DefaultConnectedPedestrianNodes[i]);
                }
            }
        }

        /// <summary>
        /// The traffic node whose crosswalk this node is an end of, or null.
        /// </summary>
        public TrafficNode GetCrosswalk()
        {
            return ConnectedTrafficNode != null && ConnectedTrafficNode.GetCrosswalkNodeIndex(this) != -1 ? ConnectedTrafficNode : null;
        }

        private bool IsConnectedTo(PedestrianNode node)
        {
            return node != null && DefaultConnectedPedestrianNodes.Contains(node);
        }

        /// <summary>
        /// True when the two nodes list each other (a two-way link).
        /// </summary>
        public bool HasDoubleConnection(PedestrianNode node)
        {
            return IsConnectedTo(node) && node.IsConnectedTo(this);
        }
    }
}
