/*
 * Builds an A* point graph from traffic node entities once the path graph singleton entity exists.
 * Each node entity becomes a CustomEntityNode at its LocalTransform position, bound both ways to
 * its entity. Each entry in its PathConnectionElement buffer becomes a directed edge. Everything
 * runs inside one work item that is added and flushed right away.
 */
using Rentanix.DotsCity.Simulation.Road;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public class AstarTrafficStaticGraph : AstarStaticGraphBase
    {
        private EntityQuery trafficNodeQuery;
        /// <summary>
        /// This query only tells CreateGraph when to run. No data is read from the singleton.
        /// </summary>
        private EntityQuery graphQuery;

        private void Awake()
        {
            trafficNodeQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly(typeof(TrafficNodeComponent)));
            graphQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly(typeof(PathGraphSystem.Singleton)));
        }

        /// <summary>
        /// Unlike the pedestrian graph, this waits for the PathGraphSystem singleton rather than
        /// for a non-zero node count.
        /// </summary>
        protected override bool WaitCondition()
        {
            return graphQuery.CalculateEntityCount() == 0;
        }

        protected override void CreateGraph()
        {
            // The temp array is captured by the work item, so it must stay alive until the flush
            // below has run that item.
            var entities = trafficNodeQuery.ToEntityArray(Unity.Collections.Allocator.Temp);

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

                // Every connected node entity must appear in entityBinding from the first pass, or
                // the dictionary indexer throws.
                for (int i = 0; i < entities.Length; i++)
                {
                    var entityA = entities[i];
                    var connectedPaths = EntityManager.GetBuffer<PathConnectionElement>(entityA, true);

                    foreach (var entitiesPair in connectedPaths)
                    {
                        var sourceNodeEntity = entityA;
                        var destinationNodeEntity = entitiesPair.ConnectedNodeEntity;

                        var nodeA = entityBinding[sourceNodeEntity];
                        var nodeB = entityBinding[destinationNodeEntity];

                        var positionA = EntityManager.GetComponentData<LocalTransform>(sourceNodeEntity).Position;
                        var positionB = EntityManager.GetComponentData<LocalTransform>(destinationNodeEntity).Position;

                        // Each connected path yields one edge from this node to the node it
                        // reaches, costed from the two node positions.
                        CustomEntityNode.Connect(nodeA, nodeB, GetCost(positionA, positionB), Pathfinding.OffMeshLinks.Directionality.OneWay);
                    }
                }
            });

            // Flushing before Dispose makes sure the work item has finished with the entity array.
            AstarPath.active.AddWorkItem(workItem);
            AstarPath.active.FlushWorkItems();

            entities.Dispose();
        }
    }
}
