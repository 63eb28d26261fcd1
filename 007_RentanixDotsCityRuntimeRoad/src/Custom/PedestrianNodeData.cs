/*
 * Describes one pedestrian node in two parts: serialized settings (position, crosswalk and light
 * links, spawn and size values) and runtime-only state excluded from serialization (id, owner
 * segment, previous/next links, custom connections). Previous and Next form a doubly linked chain.
 * Custom connections are kept symmetric by adding or removing the link on both nodes. Equality and
 * hashing use only RuntimeID, which also decides list lookups during removal.
 */
using Rentanix.Gameplay.Road;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.DotsCity.RuntimeRoad.Custom
{
    [Serializable]
    public class PedestrianNodeData : IEquatable<PedestrianNodeData>
    {
        [NonSerialized] public int RuntimeID = 0;
        [NonSerialized] public RuntimeSegmentCustom Owner;
        [NonSerialized] public PedestrianNodeData Previous = default;
        [NonSerialized] public PedestrianNodeData Next = default;
        [NonSerialized] public List<PedestrianNodeData> CustomConnectedNodes;

        [NonSerialized] internal PedestrianNodeData NextInHash;

        public Vector3 Position;
        public int ConnectedNodeIndex = -1;
        public int LightIndex = -1;

        /// <summary>
        /// A ConnectedNodeIndex of -1 means no linked node, so any other value marks a crosswalk.
        /// </summary>
        public bool CrosswalkNode => ConnectedNodeIndex != -1;

        public PedestrianNodeType PedestrianNodeType;
        public NodeShapeType NodeShapeType;

        public float ChanceToSpawn = 1;
        public float Weight = 1;
        public bool CanSpawnInView;
        public float CustomAchieveDistance;

        public float Width = 1;
        public float Height = 2;

        public bool HasMovementRandomOffset = true;

        public bool Equals(PedestrianNodeData other)
        {
            return RuntimeID == other.RuntimeID;
        }

        public override int GetHashCode() => RuntimeID;

        public void AddCustomConnection(PedestrianNodeData other)
        {
            // Links both ways with no duplicate check, so adding the same pair twice stores two
            // entries on each side.
            AddCustomConnectionInternal(other);
        }

        public bool RemoveCustomConnection(PedestrianNodeData other)
        {
            // Removal from the other node is tried only when this node had the link, and the
            // result of that second removal is ignored.
            var removed = RemoveCustomConnectionInternal(other);

            if (removed)
                other.RemoveCustomConnectionInternal(this);

            return removed;
        }

        public void ConnectPrevious(PedestrianNodeData previousNode)
        {
            // Only these two nodes are updated; a node that was linked to either one before keeps
            // its old pointer.
            previousNode.Next = this;
            Previous = previousNode;
        }

        public void ConnectNext(PedestrianNodeData nextNode)
        {
            Next = nextNode;
            nextNode.Previous = this;
        }

        public void Clear()
        {
            RuntimeID = 0;
            Owner = null;
            Previous = null;
            Next = null;
            CustomConnectedNodes = null;
            NextInHash = null;

            Position = default;
            ConnectedNodeIndex = -1;
            LightIndex = -1;

            PedestrianNodeType = PedestrianNodeType.Default;
            NodeShapeType = NodeShapeType.Default;
            CanSpawnInView = false;
            ChanceToSpawn = 1f;
            Weight = 1f;
            CustomAchieveDistance = 0f;
            Width = 1;
            Height = 2;
            HasMovementRandomOffset = true;
        }

        private void AddCustomConnectionInternal(PedestrianNodeData other, bool reconnectOther = true)
        {
            CustomConnectedNodes ??= new List<PedestrianNodeData>();
            CustomConnectedNodes.Add(other);

            if (reconnectOther)
            {
                // Passing false stops the back call from adding this node to other again and
                // recursing.
                other.AddCustomConnectionInternal(this, false);
            }
        }

        private bool RemoveCustomConnectionInternal(PedestrianNodeData other)
        {
            if (CustomConnectedNodes == null)
                return false;

            // IndexOf matches through Equals, so the first node with the same RuntimeID is
            // removed, not only this exact instance.
            var index = CustomConnectedNodes.IndexOf(other);

            if (index == -1)
                return false;

            CustomConnectedNodes.RemoveAt(index);

            return true;
        }
    }
}
