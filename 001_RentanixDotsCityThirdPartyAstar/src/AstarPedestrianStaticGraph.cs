/*
 * Builds an A* point graph from the pedestrian node entities once at least one exists. Each entity
 * gets a CustomEntityNode at its position, recorded in both binding maps, and then its connection
 * buffer becomes edges. Creation and linking run as one queued work item that is flushed at once.
 */
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public class AstarPedestrianStaticGraph : AstarStaticGraphBase
    {
        private EntityQuery pedestrianNodeQuery;

        /// <summary>
        /// The query is created here, so WaitCondition and CreateGraph depend on Awake having run
        /// first.
        /// </summary>
        private void Awake()
        {
            pedestrianNodeQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<NodeSettingsComponent>());
        }

        /// <summary>
        /// Keeps the base coroutine waiting while no pedestrian node entities exist.
        /// </summary>
        protected override bool WaitCondition()
        {
            return pedestrianNodeQuery.CalculateEntityCount() == 0;
        }

        protected override void CreateGraph()
        {
            // The temp array is read inside the work item, so the flush below has to run that item
            // before the Dispose at the end.
            var entities = pedestrianNodeQuery.ToEntityArray(Unity.Collections.Allocator.Temp);

            var workItem = new System.Action(() =>
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    var entity = entities[i];
                    var position = EntityManager.GetComponentData<LocalTransform>(entity).Position;

                    var node = PointGraph.AddNode<CustomEntityNode>(new CustomEntityNode(AstarPath.active) { Entity = entity }, PosToInt(position));
                    entityBinding.Add(entity, node);
                    entityBindingInversed.Add(node, entity);
                }

                // This second pass starts only after every entity has a node, so entityBinding
                // lookups for connected entities can find them.
                for (int i = 0; i < entities.Length; i++)
                {
                    var entityA = entities[i];

                    var buffer = EntityManager.GetBuffer<NodeConnectionDataElement>(entityA, true);
                    var positionA = EntityManager.GetComponentData<LocalTransform>(entityA).Position;
                    var nodeA = entityBinding[entityA];

                    for (int j = 0; j < buffer.Length; j++)
                    {
                        var entityB = buffer[j].ConnectedEntity;
                        var nodeB = entityBinding[entityB];
                        var positionB = EntityManager.GetComponentData<LocalTransform>(entityB).Position;

                        var directionality = Pathfinding.OffMeshLinks.Directionality.TwoWay;

                        // An edge is two-way only when B also lists A. If A lists B but B does not
                        // list A, the edge is one-way from A.
                        if (!PedestrianNodeEntityUtils.IsConnectedTo(EntityManager, entityB, entityA))
                        {
                            directionality = Pathfinding.OffMeshLinks.Directionality.OneWay;
                        }

                        CustomEntityNode.Connect(nodeA, nodeB, GetCost(positionA, positionB), directionality);
                    }
                }
            });

            AstarPath.active.AddWorkItem(workItem);
            AstarPath.active.FlushWorkItems();

            entities.Dispose();
        }
    }
}
