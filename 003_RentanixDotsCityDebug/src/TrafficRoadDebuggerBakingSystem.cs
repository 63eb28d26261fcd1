/*
 * Fills each road debugger entity's DebugRoadLaneElement buffer during baking, after
 * TrafficNodeConversionSystem has run, by resolving each lane description to the traffic node
 * entity it points to. A lane's node scope entity gives a lane entity list chosen by its External
 * flag, and LaneIndex picks the node from that list. The debugger entity also takes the
 * SceneSection of its first lane's node.
 */
using Rentanix.DotsCity.Simulation.Road.Authoring;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Debug
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateAfter(typeof(TrafficNodeConversionSystem))]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class TrafficRoadDebuggerBakingSystem : SystemBase
    {
        /// <summary>
        /// Read in OnUpdate only to check whether any traffic nodes have been converted.
        /// </summary>
        private TrafficNodeConversionSystem trafficNodeConversionSystem;

        private EntityQuery query;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            trafficNodeConversionSystem = World.GetOrCreateSystemManaged<TrafficNodeConversionSystem>();

            query = new EntityQueryBuilder(Unity.Collections.Allocator.Temp)
                .WithAll<TrafficRoadDebuggerInfoBakingData>()
                .Build(this);
            RequireForUpdate(query);
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // A NodeIndex of zero is taken to mean no traffic node has been converted yet, so
            // there are no nodes to resolve the lanes to.
            if (trafficNodeConversionSystem.NodeIndex == 0)
            {
                return;
            }

            var commandBuffer = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);

            foreach (var (data, entity) in SystemAPI.Query<TrafficRoadDebuggerInfoBakingData>().WithEntityAccess())
            {
                var lanes = data.DataOfLanes;

                // The entity must already have this buffer, and lanes are appended to whatever it
                // holds.
                var buffer = EntityManager.GetBuffer<DebugRoadLaneElement>(entity);

                for (int i = 0; i < lanes.Length; i++)
                {
                    var nodeScopeBakingData = EntityManager.GetComponentData<TrafficNodeScopeBakingData>(lanes[i].NodeScopeEntity);
                    var laneEntities = nodeScopeBakingData.GetLaneEntities(lanes[i].External);
                    var nodePoint = laneEntities[lanes[i].LaneIndex];

                    buffer.Add(new DebugRoadLaneElement
                    {
                        IdleCar = lanes[i].IdleCar,
                        SpawnOnce = lanes[i].SpawnOnce,
                        SpawnDelay = lanes[i].SpawnDelay,
                        SpawnCarModel = lanes[i].SpawnCarModel,
                        NormalizedPathPosition = lanes[i].NormalizedPathPosition,
                        TrafficNodeEntity = nodePoint.Entity,
                        LocalPathIndex = lanes[i].LocalPathIndex,
                    });

                    // Only the first lane's node sets the section, so an entity with no lanes gets
                    // none.
                    if (i == 0)
                    {
                        var sceneSection = EntityManager.GetSharedComponent<SceneSection>(nodePoint.Entity);
                        // Adding a shared component is a structural change, so it is recorded here
                        // and played back after the loop rather than made while iterating.
                        commandBuffer.AddSharedComponent(entity, sceneSection);
                    }
                }
            }

            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
        }
    }
}
