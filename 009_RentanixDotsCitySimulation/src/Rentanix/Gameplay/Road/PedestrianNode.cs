using System;
using System.Collections.Generic;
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
        public PedestrianNodeType PedestrianNodeType = PedestrianNodeType.Walkway;
        public NodeShapeType NodeShapeType;
        public float ChanceToSpawn = 1f;
        public float Weight = 1f;
        public float CustomAchieveDistance;
        public bool CanSpawnInView;
        public float MaxPathWidth = 1f;
        public float Height = 2f;
        public bool HasMovementRandomOffset = true;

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
