/*
 * For every crossroad entity that has both a SegmentTrafficNodeData buffer and
 * CrossroadBakingData, appends the lane and sub-node entities the crossroad refers to onto that
 * buffer. The order is fixed: for each traffic node scope in turn, its right lanes and then its
 * left lanes, and after all scopes, the sub-nodes.
 */
using Rentanix.DotsCity.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using Unity.Collections;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    [UpdateAfter(typeof(TrafficNodeConversionSystem))]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    [WorldSystemFilter(WorldSystemFilterFlags.Baking | WorldSystemFilterFlags.BakingSystem)]
    [RequireMatchingQueriesForUpdate]
    public partial class TrafficCrossroadPostConversionSystem : SimpleSystemBase
    {
        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            var ecb = new EntityCommandBuffer(Allocator.TempJob);

            foreach (var (lightNodes, crossroad, entity) in SystemAPI.Query<DynamicBuffer<SegmentTrafficNodeData>, CrossroadBakingData>().WithEntityAccess())
            {
                // Foreach iteration variables cannot be passed by ref, so the buffer is copied to
                // a local. DynamicBuffer is a struct that points at the entity's buffer storage,
                // so adds through the copy still reach the entity.
                var nodes = lightNodes;

                for (int i = 0; i < crossroad.TrafficNodeScopes.Length; i++)
                {
                    // A scope entity without TrafficNodeScopeBakingData is skipped silently and
                    // adds nothing.
                    if (EntityManager.HasComponent<TrafficNodeScopeBakingData>(crossroad.TrafficNodeScopes[i]))
                    {
                        var trafficNodeScopeBakingData = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(crossroad.TrafficNodeScopes[i]);

                        var rightLanes = trafficNodeScopeBakingData.RightLaneEntities;
                        var leftLanes = trafficNodeScopeBakingData.LeftLaneEntities;

                        for (int j = 0; j < rightLanes.Length; j++)
                        {
                            // Entries are appended without any duplicate check, so a lane listed
                            // in two scopes is added twice.
                            AddEntity(rightLanes[j].Entity, ref nodes);
                        }

                        for (int j = 0; j < leftLanes.Length; j++)
                        {
                            AddEntity(leftLanes[j].Entity, ref nodes);
                        }
                    }
                }

                // SubNodes may never have been allocated, so reading its Length is guarded by
                // IsCreated.
                if (crossroad.SubNodes.IsCreated)
                {
                    for (int i = 0; i < crossroad.SubNodes.Length; i++)
                    {
                        AddEntity(crossroad.SubNodes[i], ref nodes);
                    }
                }
            }

            ecb.Playback(EntityManager);
            ecb.Dispose();
        }

        private void AddEntity(Entity entity, ref DynamicBuffer<SegmentTrafficNodeData> nodes)
        {
            nodes.Add(new SegmentTrafficNodeData
            {
                Entity = entity
            });
        }
    }
}
