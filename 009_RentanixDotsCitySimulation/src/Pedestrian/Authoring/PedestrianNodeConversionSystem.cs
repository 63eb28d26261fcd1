/*
 * Finishes baking of main pedestrian nodes after the rest of post-baking has run. It sets the road
 * stat node total, links each node to a traffic node taken from its traffic node scope, and
 * resolves its connection and light entities. It also fills its crosswalk settings and adds the
 * configured pedestrian node state components. Structural changes are queued in a command buffer
 * and played back after the loop, and the edited stat copy is written back last.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Road.Authoring;
using Rentanix.Gameplay.Road;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    [RequireMatchingQueriesForUpdate]
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(PostBakingSystemGroup), OrderLast = true)]
    public partial class PedestrianNodeConversionSystem : SystemBase
    {
        private EntityQuery subNodeQuery;

        /// <summary>
        /// Holds the traffic node entities that already have an AddBuffer queued during this
        /// update, so the buffer is added only once even when several pedestrian nodes link to the
        /// same traffic node.
        /// </summary>
        private HashSet<Entity> bufferBinding = new HashSet<Entity>();

        [UnityEngine.Scripting.Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            subNodeQuery = EntityManager.CreateEntityQuery(typeof(PedestrianSubNodeBakingData));
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            var ecb = new EntityCommandBuffer(Allocator.Temp);

            var statEntity = SystemAPI.GetSingletonEntity<RoadStatConfig>();
            var roadStat = SystemAPI.GetSingleton<RoadStatConfig>();
            var spawnConfig = SystemAPI.GetSingleton<CitySpawnConfigReference>();

            // The count starts from the sub-node entities and then grows by one per main node
            // visited, so 5 sub-nodes and 12 main nodes give 17.
            roadStat.PedestrianNodeTotal = subNodeQuery.CalculateEntityCount();

            bufferBinding.Clear();

            foreach (var (list, settings, bakingData, entity) in SystemAPI.Query<DynamicBuffer<NodeConnectionDataElement>, RefRW<NodeSettingsComponent>, PedestrianNodeBakingData>()
                .WithNone<PedestrianSubNodeBakingData, DestroyNodeEditorTag>().WithEntityAccess())
            {
                roadStat.PedestrianNodeTotal++;

                // These defaults are kept when no traffic node is linked: the node counts as
                // having a crosswalk, with index -1.
                var hasCrossingTrafficNode = true;
                var crossWalkIndex = -1;

                if (bakingData.TrafficNodeScopeEntity != Entity.Null)
                {
                    var trafficNodeScope = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(bakingData.TrafficNodeScopeEntity);
                    var lanes = trafficNodeScope.GetCurrentLaneEntities(EntityManager);

                    Entity trafficNodeEntity = Entity.Null;

                    if (lanes.Length > 0)
                    {
                        // Only the last entry of the lane list is used, and an empty list leaves
                        // the node unlinked.
                        trafficNodeEntity = lanes[^1].Entity;
                    }

                    if (trafficNodeEntity != Entity.Null)
                    {
                        if (!bufferBinding.Contains(trafficNodeEntity))
                        {
                            bufferBinding.Add(trafficNodeEntity);
                            ecb.AddBuffer<ConnectedPedestrianNodeElement>(trafficNodeEntity);
                        }

                        var trafficNodeCapacity = EntityManager.GetComponentData<TrafficNodeCapacityComponent>(trafficNodeEntity);
                        var trafficNodeSettings = EntityManager.GetComponentData<TrafficNodeSettingsComponent>(trafficNodeEntity);

                        // If several pedestrian nodes share this traffic node, the capacity keeps
                        // only the last one processed, while the connected buffer below receives
                        // every one of them.
                        trafficNodeCapacity.PedestrianNodeEntity = entity;
                        ecb.SetComponent(trafficNodeEntity, trafficNodeCapacity);

                        ecb.AddComponent(entity, new NodeLinkedTrafficNodeComponent()
                        {
                            LinkedEntity = trafficNodeEntity
                        });

                        // This is queued after the AddBuffer for the same entity, so during
                        // playback the buffer exists before elements are appended.
                        ecb.AppendToBuffer(trafficNodeEntity, new ConnectedPedestrianNodeElement()
                        {
                            PedestrianNodeEntity = entity
                        });

                        hasCrossingTrafficNode = trafficNodeSettings.HasCrosswalk;
                        crossWalkIndex = trafficNodeScope.CrossWalkIndex;
                    }
                }
                else if (settings.ValueRO.NodeType == PedestrianNodeType.Crosswalk || settings.ValueRO.NodeType == PedestrianNodeType.TrafficBridgeCrosswalk)
                {
                    // A crosswalk-type node without a scope is only logged and still gets the
                    // default crosswalk settings.
                    Debug.Log($"PedestrianNode InstanceId {bakingData.PedestrianNodeInstanceId} Entity Index '{entity.Index}' PedestrianNodeType '{settings.ValueRO.NodeType}' doesn't have linked traffic node{TrafficObjectFinderMessage.GetMessage()}");
                }

                // Each connection target is replaced in place with the entity that
                // EntityManager.GetEntity returns for it.
                for (int i = 0; i < list.Length; i++)
                {
                    var nodeConnectionData = list[i];
                    var connectedEntity = EntityManager.GetEntity(nodeConnectionData.ConnectedEntity);
                    nodeConnectionData.ConnectedEntity = connectedEntity;
                    list[i] = nodeConnectionData;
                }

                Entity lightEntity = Entity.Null;

                if (bakingData.LightEntity != Entity.Null)
                {
                    lightEntity = EntityManager.GetEntity(bakingData.LightEntity);
                }

                // For a HalfCrosswalk, a missing index (-1) becomes 0 with a crosswalk set, and
                // the node is then stored as a Walkway.
                if (settings.ValueRO.NodeType == PedestrianNodeType.HalfCrosswalk)
                {
                    if (crossWalkIndex == -1)
                    {
                        crossWalkIndex = 0;
                        hasCrossingTrafficNode = true;
                    }

                    // Leave HalfCrosswalk see only for baking purposses
                    settings.ValueRW.NodeType = PedestrianNodeType.Walkway;
                }

                // SetComponent needs NodeLightSettingsComponent to already be present on the node
                // when the buffer plays back.
                ecb.SetComponent(entity, new NodeLightSettingsComponent()
                {
                    HasCrosswalk = hasCrossingTrafficNode,
                    LightEntity = lightEntity,
                    CrosswalkIndex = crossWalkIndex
                });

                var componentSet = spawnConfig.Config.Value.PedestrianNodeStateList.GetComponentSet();
                ecb.AddComponent(entity, componentSet);
            }

            ecb.Playback(EntityManager);
            ecb.Dispose();

            // roadStat is a local copy of the singleton, so the total only reaches the entity
            // through this write.
            EntityManager.SetComponentData(statEntity, roadStat);
        }
    }
}
