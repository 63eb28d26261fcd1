/*
 * Hands each newly initialized traffic road debug entity to the spawn debugger system once, then
 * disables its init tag so later updates skip it. Whether debugging is enabled follows the road
 * streaming config's StreamingIsEnabled flag, and is false when no config entity exists.
 */
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.Extensions;
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;


namespace Rentanix.DotsCity.Debug
{
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial class TrafficRoadDebuggerInitSystem : EndInitSystemBase
    {
        private TrafficRoadSpawnDebuggerSystem trafficRoadDebuggerSystem;
        private EntityQuery streamingConfigQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            // The debugger system comes from the default world, which may differ from this
            // system's own World.
            trafficRoadDebuggerSystem = World.DefaultGameObjectInjectionWorld.GetOrCreateSystemManaged<TrafficRoadSpawnDebuggerSystem>();

            streamingConfigQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithAll<RoadStreamingConfigReference>()
                .Build(this);

            RequireForUpdate<TrafficRoadDebuggerInit>();
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var ecb = GetCommandBuffer();

            bool enableDebug = false;

            // This guards only the zero-entity case, and debugging then stays off; GetSingleton
            // still throws if several config entities exist.
            if (streamingConfigQuery.CalculateEntityCount() > 0)
            {
                var config = streamingConfigQuery.GetSingleton<RoadStreamingConfigReference>();
                enableDebug = config.Config.Value.StreamingIsEnabled;
            }

            // The lane buffer and info components only narrow the query; neither value is read
            // here.
            foreach (var (debugLanesData, debuggerInfo, entity) in SystemAPI.Query<DynamicBuffer<DebugRoadLaneElement>, TrafficRoadDebuggerInfo>().WithEntityAccess().WithAll<TrafficRoadDebuggerInit>())
            {
                trafficRoadDebuggerSystem.AddDebugger(entity, enableDebug);
                // The disable is queued, not immediate, so the entity leaves this query only after
                // the buffer plays back.
                ecb.SetComponentEnabled<TrafficRoadDebuggerInit>(entity, false);
            }

            AddCommandBufferForProducer();
        }
    }
}
