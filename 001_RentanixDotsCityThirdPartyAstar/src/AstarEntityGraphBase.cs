/*
 * Binds ECS entities to nodes of an A* point graph. A MonoBehaviour resolves the point graph by
 * index at Start. Derived classes fill the two binding dictionaries as they add nodes, and callers
 * map a graph node back to its entity through GetEntity. The base also supplies the position and
 * cost conversions used when building nodes and connections.
 */
using Pathfinding;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    /// <summary>
    /// Point graph node that also stores the entity it was created for; GetEntity falls back to
    /// this field when the node has no reverse-map entry.
    /// </summary>
    public class CustomEntityNode : PointNode
    {
        public Entity Entity;

        public CustomEntityNode(AstarPath active) : base(active)
        {
        }
    }

    public abstract class AstarEntityGraphBase : MonoBehaviour
    {
        /// <summary>
        /// Index into AstarPath.active.graphs; Start rejects it if it is out of range or not a
        /// PointGraph.
        /// </summary>
        [SerializeField]
        protected int localGraphIndex;

        /// <summary>
        /// Forward and reverse maps that derived classes must keep in step: a node added to or
        /// removed from one is added to or removed from the other.
        /// </summary>
        protected Dictionary<Entity, CustomEntityNode> entityBinding = new();
        protected Dictionary<CustomEntityNode, Entity> entityBindingInversed = new();

        private PointGraph pointGraph;

        public PointGraph PointGraph { get => pointGraph; set => pointGraph = value; }

        protected virtual void Start()
        {
            // On any of the three failures below, PointGraph stays null and only an error is
            // logged.
            if (AstarPath.active == null)
            {
                Debug.LogError($"{GetName()}. {nameof(AstarPath)} not found");
                return;
            }

            if (AstarPath.active.graphs.Length > localGraphIndex)
            {
                if (AstarPath.active.graphs[localGraphIndex] is PointGraph)
                {
                    this.PointGraph = AstarPath.active.graphs[localGraphIndex] as PointGraph;
                }
                else
                {
                    Debug.LogError($"{this.GetName()}. Graph with index {localGraphIndex} is not PointGraph");
                }
            }
            else
            {
                Debug.LogError($"{this.GetName()}. Graph with index {localGraphIndex} not found");
            }
        }

        public Entity GetEntity(GraphNode customEntityNode)
        {
            return GetEntity(customEntityNode as CustomEntityNode);
        }

        public Entity GetEntity(CustomEntityNode customEntityNode)
        {
            // Prefer the reverse map, and fall back to the Entity field stored on the node.
            if (entityBindingInversed.TryGetValue(customEntityNode, out Entity entity))
            {
                return entity;
            }

            return customEntityNode.Entity;
        }

        protected Int3 PosToInt(Vector3 pos)
        {
            return (Int3)pos;
        }

        /// <summary>
        /// Cost is the squared distance truncated to uint: points (0,0,0) and (3,4,0) give 25, not
        /// 5.
        /// </summary>
        protected uint GetCost(Vector3 pos1, Vector3 pos2)
        {
            return (uint)Vector3.SqrMagnitude(pos2 - pos1);
        }

        private string GetName()
        {
            return GetType().Name ?? "";
        }
    }
}
