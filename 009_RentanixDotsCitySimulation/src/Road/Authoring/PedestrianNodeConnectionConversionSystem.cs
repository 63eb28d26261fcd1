/*
 * Runs during baking and links pedestrian nodes to each other and to road streaming sections. For
 * each node with a scene section, it first checks whether any connected node sits in a different
 * section; this check runs only when streaming is on. A merge pair in one section is collapsed:
 * the node chosen by GetPriorityNode takes over the other node's connections, and the other node
 * is tagged for destruction. A merge pair that spans sections keeps both nodes and links them
 * instead. Each cross-section node gets a cell hash, is registered on its crossroad, and gets a
 * per-connection hash buffer. Component and buffer additions are queued in a temporary command
 * buffer and applied after the loop.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using Rentanix.DotsExtensions.Core;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    [UpdateAfter(typeof(TrafficSectionConversionSystem))]
    public partial class PedestrianNodeConnectionConversionSystem : SimpleSystemBase
    {
        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // The update is skipped unless baked pedestrian nodes, road scene data and a streaming
            // config reference all exist.
            RequireForUpdate<PedestrianNodeBakingData>();
            RequireForUpdate<RoadSceneData>();
            RequireForUpdate<RoadStreamingConfigReference>();
        }

        [Preserve]
        protected override void OnUpdate()
        {
            SystemAPI.GetSingleton<RoadSceneData>();

            var streamingConfigReference = SystemAPI.GetSingleton<RoadStreamingConfigReference>();
            var streamingConfig = streamingConfigReference.Config.Value;

            // Tags, components and buffers added to nodes are queued here and applied only at the
            // end, so the query loop does not add components while it runs.
            var entityCommandBuffer = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);

            foreach (var (pedestrianNodeBakingData, sceneSection, nodeEntity) in SystemAPI.Query<PedestrianNodeBakingData, SceneSection>().WithEntityAccess())
            {
                var buffer = EntityManager.GetBuffer<NodeConnectionDataElement>(nodeEntity, true);

                bool isIndependentHash = false;

                // When streaming is disabled the flag stays false, so every merge pair goes down
                // the collapse path below.
                if (streamingConfig.StreamingIsEnabled)
                {
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        var entity = buffer[i].ConnectedEntity;

                        // Connected entities are always resolved through EntityManager.GetEntity
                        // before their components are read; the same resolution is used throughout
                        // this method.
                        var connectedNodeEntity = EntityManager.GetEntity(entity);

                        var connectedSectionData = EntityManager.GetSharedComponent<SceneSection>(connectedNodeEntity);

                        if (sceneSection.Section != connectedSectionData.Section)
                        {
                            isIndependentHash = true;
                            break;
                        }
                    }
                }

                bool nodeHasMergeComponent = false;
                PedestrianNodeMergeBakingData mergeData = default;
                Entity connectedNode = Entity.Null;

                if (EntityManager.HasComponent<PedestrianNodeMergeBakingData>(nodeEntity))
                {
                    nodeHasMergeComponent = true;
                    mergeData = EntityManager.GetComponentData<PedestrianNodeMergeBakingData>(nodeEntity);

                    var originalMergeEntity = mergeData.MergeEntity;

                    // The resolved merge entity replaces the stored one, but the original value is
                    // kept because the merged node's neighbours list it under that value and must
                    // drop it by that value.
                    mergeData.MergeEntity = EntityManager.GetEntity(mergeData.MergeEntity);

                    if (!isIndependentHash)
                    {
                        // Both nodes of a merge pair run this code, and GetPriorityNode compares
                        // them the same way each time, so in principle one node keeps itself and
                        // the other is tagged.
                        var keptEntity = GetPriorityNode(nodeEntity, in pedestrianNodeBakingData, in mergeData);

                        if (nodeEntity != keptEntity)
                        {
                            entityCommandBuffer.AddComponent<DestroyNodeEditorTag>(nodeEntity);
                        }
                        else
                        {
                            // Only the kept node rewires: each neighbour of the merged node is
                            // unlinked from it and linked to the kept node instead.
                            var connectedEntities = PedestrianNodeEntityUtils.GetConnectedEntities(EntityManager, mergeData.MergeEntity, Unity.Collections.Allocator.Temp);

                            for (int i = 0; i < connectedEntities.Length; i++)
                            {
                                PedestrianNodeEntityUtils.RemoveConnectedEntity(EntityManager, mergeData.MergeEntity, connectedEntities[i]);

                                connectedNode = EntityManager.GetEntity(connectedEntities[i]);

                                PedestrianNodeEntityUtils.RemoveConnectedEntity(EntityManager, connectedNode, originalMergeEntity);
                                PedestrianNodeEntityUtils.AddConnection(EntityManager, nodeEntity, connectedNode, 1, 1, true);
                            }
                        }
                    }
                    else
                    {
                        // The pair spans sections, so neither node is removed; the partner becomes
                        // an ordinary connection.
                        PedestrianNodeEntityUtils.AddConnection(EntityManager, nodeEntity, mergeData.MergeEntity, 1, 1, true);
                    }
                }

                if (isIndependentHash)
                {
                    // The buffer is read again so that it includes any connection added in the
                    // merge handling above.
                    buffer = EntityManager.GetBuffer<NodeConnectionDataElement>(nodeEntity, true);

                    var crossroadSectionData = EntityManager.GetBuffer<SegmentPedestrianNodeData>(pedestrianNodeBakingData.CrossroadEntity);

                    crossroadSectionData.Add(new SegmentPedestrianNodeData
                    {
                        Entity = nodeEntity,
                    });

                    // Nodes in the same grid cell of size NodeCellSize share this hash.
                    int cellHash = HashMapHelper.GetHashMapPosition(pedestrianNodeBakingData.Position, streamingConfig.NodeCellSize);

                    bool includeNode = true;

                    if (nodeHasMergeComponent)
                    {
                        var keptEntity = GetPriorityNode(nodeEntity, in pedestrianNodeBakingData, in mergeData);

                        connectedNode = EntityManager.GetEntity(mergeData.MergeEntity);

                        PedestrianNodeEntityUtils.AddConnection(EntityManager, nodeEntity, connectedNode, 1, 1, true);

                        if (nodeEntity != keptEntity)
                        {
                            includeNode = false;
                            // The pair shares one position and therefore one cell. The node that
                            // is not kept gets hash + 1 so the two stay distinct; for example, the
                            // kept node stores 42 and its partner stores 43.
                            cellHash++;
                        }
                    }

                    entityCommandBuffer.AddComponent<PedestrianSectionData>(nodeEntity, new PedestrianSectionData
                    {
                        NodeHash = cellHash,
                    });

                    // The buffer has one entry per connection, in the same order as the connection
                    // buffer.
                    var comparerBuffer = entityCommandBuffer.AddBuffer<NodeSectionConnectionDataElement>(nodeEntity);
                    comparerBuffer.EnsureCapacity(buffer.Length);

                    for (int i = 0; i < buffer.Length; i++)
                    {
                        var entity = buffer[i].ConnectedEntity;
                        var connectedEntity = EntityManager.GetEntity(entity);

                        var connectedSectionData = EntityManager.GetSharedComponent<SceneSection>(connectedEntity);

                        // A value of -1 marks a neighbour in the same section; only cross-section
                        // neighbours get a real cell hash.
                        int connectedCellHash = -1;

                        if (sceneSection.Section != connectedSectionData.Section)
                        {
                            connectedCellHash = HashMapHelper.GetHashMapPosition(EntityManager.GetComponentData<LocalTransform>(connectedEntity).Position, streamingConfig.NodeCellSize);

                            // When this node is the kept one, its merge partner carries hash + 1
                            // (see above), so the stored value must match it. For example, the
                            // kept node records 43 for its partner, and the partner records the
                            // plain 42 for the kept node.
                            if ((connectedNode == connectedEntity) && includeNode)
                            {
                                connectedCellHash++;
                            }
                        }

                        comparerBuffer.Add(new NodeSectionConnectionDataElement { ConnectedHash = connectedCellHash });
                    }
                }
            }

            // The queued additions are applied to the EntityManager, and the temporary buffer is
            // then disposed.
            entityCommandBuffer.Playback(EntityManager);
            entityCommandBuffer.Dispose();
        }

        /// <summary>
        /// Returns prioritized node. Two nodes form one node when have any difference
        /// (e.g. from editor streaming spawn or one of them has light and the other dont )
        /// In that case prioritized one should be kept
        /// </summary>
        private Entity GetPriorityNode(Entity nodeEntity, in PedestrianNodeBakingData pedestrianNodeBakingData, in PedestrianNodeMergeBakingData mergeData)
        {
            // The checks run in a fixed order: having a light wins, then having a crosswalk, then
            // having a traffic node scope. Only when both nodes have a scope does the index
            // tie-break decide.
            var mergeNodeSettings = EntityManager.GetComponentData<NodeLightSettingsComponent>(nodeEntity);
            var otherMergeNodeSettings = EntityManager.GetComponentData<NodeLightSettingsComponent>(mergeData.MergeEntity);
            var otherMergeData = EntityManager.GetComponentData<PedestrianNodeBakingData>(mergeData.MergeEntity);

            if (pedestrianNodeBakingData.LightEntity == Entity.Null && otherMergeData.LightEntity != Entity.Null)
            {
                return mergeData.MergeEntity;
            }
            else if (pedestrianNodeBakingData.LightEntity != Entity.Null && otherMergeData.LightEntity == Entity.Null)
            {
                return nodeEntity;
            }
            else if (!mergeNodeSettings.HasCrosswalk && otherMergeNodeSettings.HasCrosswalk)
            {
                return mergeData.MergeEntity;
            }
            else if (mergeNodeSettings.HasCrosswalk && !otherMergeNodeSettings.HasCrosswalk)
            {
                return nodeEntity;
            }
            else if (pedestrianNodeBakingData.TrafficNodeScopeEntity != Entity.Null)
            {
                // A node with a scope entity wins over a partner without one.
                if (otherMergeData.TrafficNodeScopeEntity == Entity.Null)
                {
                    return nodeEntity;
                }

                var firstData = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(pedestrianNodeBakingData.TrafficNodeScopeEntity);
                var secondData = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(otherMergeData.TrafficNodeScopeEntity);

                // On equal indices the node with the lower entity index is kept.
                if (pedestrianNodeBakingData.TrafficNodeScopeEntity.Index > otherMergeData.TrafficNodeScopeEntity.Index ||
                    (pedestrianNodeBakingData.TrafficNodeScopeEntity.Index == otherMergeData.TrafficNodeScopeEntity.Index && nodeEntity.Index > mergeData.MergeEntity.Index))
                {
                    return mergeData.MergeEntity;
                }
                else
                {
                    return nodeEntity;
                }
            }

            // This is reached when neither node has a deciding light or crosswalk difference and
            // this node has no scope entity; the result then equals neither node.
            return Entity.Null;
        }
    }
}
