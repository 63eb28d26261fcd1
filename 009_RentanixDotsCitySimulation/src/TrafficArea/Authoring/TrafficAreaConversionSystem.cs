/*
 * Bakes traffic areas by linking each area entity to the lane entities of its traffic nodes. For
 * every entity with TrafficAreaBakerTempBakingData, it takes four node groups (default, enter,
 * queue, exit). For each group it picks lane entities by that group's place type. It tags each
 * lane entity with the area and its role, and appends enter and queue lanes to the area's buffers.
 * Component additions and enable flags go through a temporary command buffer that is played back
 * once at the end. Buffer appends are written at once through EntityManager. When a related
 * segment is set, the area gets that segment entity's SceneSection shared component.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Road.Authoring;
using Unity.Collections;
using Unity.Entities;


namespace Rentanix.DotsCity.Simulation.TrafficArea.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateAfter(typeof(TrafficNodeConversionSystem))]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class TrafficAreaConversionSystem : SystemBase
    {
        /// <summary>
        /// Fetched in OnCreate so each update can complete its dependency before reading node
        /// baking data.
        /// </summary>
        private TrafficNodeConversionSystem trafficNodeConversionSystem;

        protected override void OnCreate()
        {
            base.OnCreate();
            trafficNodeConversionSystem = World.GetOrCreateSystemManaged<TrafficNodeConversionSystem>();
        }

        protected override void OnUpdate()
        {
            // Finishes any jobs the node conversion system scheduled before
            // TrafficNodeScopeBakingData is read through EntityManager below.
            trafficNodeConversionSystem.GetDependency().Complete();
            // Temp allocation lives only for this update, so it is played back and disposed before
            // OnUpdate returns.
            var ecb = new EntityCommandBuffer(Allocator.Temp);

            foreach (var (bakingData, entity) in SystemAPI.Query<TrafficAreaBakerTempBakingData>().WithEntityAccess())
            {
                var enterNodes = bakingData.EnterNodes;
                var queueNodes = bakingData.QueueNodes;
                var exitNodes = bakingData.ExitNodes;
                var defaultNodes = bakingData.DefaultNodes;
                var areaEntity = entity;

                // PlaceNodeTypes is read by fixed index: 0 for Default, 1 for Enter, 2 for Queue
                // and 3 for Exit. It must hold at least four entries.
                InitTrafficNode(ref ecb, in defaultNodes, areaEntity, TrafficAreaNodeType.Default, bakingData.PlaceNodeTypes[0]);
                InitTrafficNode(ref ecb, in enterNodes, areaEntity, TrafficAreaNodeType.Enter, bakingData.PlaceNodeTypes[1]);
                InitTrafficNode(ref ecb, in queueNodes, areaEntity, TrafficAreaNodeType.Queue, bakingData.PlaceNodeTypes[2]);
                InitTrafficNode(ref ecb, in exitNodes, areaEntity, TrafficAreaNodeType.Exit, bakingData.PlaceNodeTypes[3]);

                // These four enableable tags must already exist on the area entity, since playback
                // only clears their enabled bits.
                ecb.SetComponentEnabled<TrafficAreaProcessingEnterQueueTag>(areaEntity, false);
                ecb.SetComponentEnabled<TrafficAreaProcessingExitQueueTag>(areaEntity, false);
                ecb.SetComponentEnabled<TrafficAreaUpdateLockStateTag>(areaEntity, false);
                ecb.SetComponentEnabled<TrafficAreaCarObserverEnabledTag>(areaEntity, false);

                // Without a related segment, the area keeps whatever scene section it was baked
                // with.
                if (bakingData.RelatedSegment != Entity.Null)
                {
                    // Resolves the segment's entity through BakerExtension so its SceneSection can
                    // be read and copied onto the area.
                    var segmentEntity = BakerExtension.GetEntity(EntityManager, bakingData.RelatedSegment);
                    var sharedSceneSection = EntityManager.GetSharedComponent<SceneSection>(segmentEntity);
                    ecb.AddSharedComponent(areaEntity, sharedSceneSection);
                }
            }

            // Buffer appends made in InitTrafficNode are already in place, while the added
            // components appear only now.
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }

        /// <summary>
        /// Expands one node group into lane entities. For each non-null node with scope baking
        /// data, placeType picks main, right or left lanes. Each lane is tagged and, for Enter or
        /// Queue, recorded on the area.
        /// </summary>
        private void InitTrafficNode(ref EntityCommandBuffer commandBuffer, in NativeArray<Entity> linkedNodes, Entity areaEntity, TrafficAreaNodeType trafficAreaNodeType, TrafficAreaAuthoring.NodePlaceType placeType)
        {
            for (int i = 0; i < linkedNodes.Length; i++)
            {
                var entity = linkedNodes[i];

                if (entity != Entity.Null)
                {
                    // Nodes lacking TrafficNodeScopeBakingData are skipped silently and contribute
                    // no lanes.
                    if (EntityManager.HasComponent<TrafficNodeScopeBakingData>(entity))
                    {
                        var trafficNodeScopeBakingData = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(entity);
                        // A default NativeArray has Length 0, so a placeType matching no case adds
                        // nothing.
                        var buffer = new NativeArray<TrafficNodeTempData>();

                        switch (placeType)
                        {
                            case TrafficAreaAuthoring.NodePlaceType.Default:
                                buffer = trafficNodeScopeBakingData.GetMainLaneEntities();
                                break;
                            case TrafficAreaAuthoring.NodePlaceType.ForceRightLane:
                                buffer = trafficNodeScopeBakingData.RightLaneEntities;
                                break;
                            case TrafficAreaAuthoring.NodePlaceType.ForceLeftLane:
                                buffer = trafficNodeScopeBakingData.LeftLaneEntities;
                                break;
                        }

                        for (int j = 0; j < buffer.Length; j++)
                        {
                            var linkedNodeEntity = buffer[j].Entity;

                            // Default and Exit lanes are only tagged below. Only Enter and Queue
                            // lanes are also listed in an area buffer.
                            switch (trafficAreaNodeType)
                            {
                                case TrafficAreaNodeType.Default:
                                    break;
                                case TrafficAreaNodeType.Enter:
                                    {
                                        // Writable buffer lookup: the area entity must already own
                                        // this buffer. The append takes effect immediately, not at
                                        // playback.
                                        var enterQueue = EntityManager.GetBuffer<TrafficAreaEnterNodeElement>(areaEntity, false);

                                        enterQueue.Add(new TrafficAreaEnterNodeElement
                                        {
                                            NodeEntity = linkedNodeEntity,
                                        });
                                    }
                                    break;
                                case TrafficAreaNodeType.Queue:
                                    {
                                        var queueBuffer = EntityManager.GetBuffer<TrafficAreaQueueNodeElement>(areaEntity, false);

                                        queueBuffer.Add(new TrafficAreaQueueNodeElement
                                        {
                                            NodeEntity = linkedNodeEntity,
                                        });
                                    }
                                    break;
                                case TrafficAreaNodeType.Exit:
                                    break;
                                default:
                                    break;
                            }

                            // Records on the lane entity which area it belongs to and in what
                            // role.
                            commandBuffer.AddComponent(linkedNodeEntity, new TrafficAreaNode
                            {
                                TrafficAreaNodeType = trafficAreaNodeType,
                                AreaEntity = areaEntity,
                            });

                            commandBuffer.AddComponent<TrafficAreaEntryNodeComponent>(linkedNodeEntity);
                            commandBuffer.AddComponent<TrafficAreaProcessEnteredNodeTag>(linkedNodeEntity);
                            // The tag is added and then disabled, so every lane starts with it
                            // off.
                            commandBuffer.SetComponentEnabled<TrafficAreaProcessEnteredNodeTag>(linkedNodeEntity, false);
                        }
                    }
                }
            }
        }
    }
}
