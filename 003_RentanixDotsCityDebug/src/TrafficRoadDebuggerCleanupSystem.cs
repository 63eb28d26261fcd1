/*
 * Finds debugger entities that still carry TrafficRoadDebuggerCleanup but no longer have
 * TrafficRoadDebuggerInfo, tells TrafficRoadSpawnDebuggerSystem to remove that debugger, and
 * removes the cleanup component so each entity is handled once.
 */
using Rentanix.DotsCity.Core;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Debug
{
    [DisableAutoCreation]
    [UpdateInGroup(typeof(CleanupGroup))]
    [DisableAutoTypeRegistration]
    [RequireMatchingQueriesForUpdate]
    public partial class TrafficRoadDebuggerCleanupSystem : BeginSimulationSystemBase
    {
        private TrafficRoadSpawnDebuggerSystem trafficRoadDebuggerSystem;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            // The spawn debugger system is taken from the default world, not from this system's
            // own World.
            trafficRoadDebuggerSystem = World.DefaultGameObjectInjectionWorld.GetOrCreateSystemManaged<TrafficRoadSpawnDebuggerSystem>();
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var commandBuffer = GetCommandBuffer();

            foreach (var (cleanupData, entity) in SystemAPI.Query<TrafficRoadDebuggerCleanup>().WithNone<TrafficRoadDebuggerInfo>().WithEntityAccess())
            {
                trafficRoadDebuggerSystem.RemoveDebugger(entity);
                commandBuffer.RemoveComponent<TrafficRoadDebuggerCleanup>(entity);
            }

            AddCommandBufferForProducer();
        }
    }
}
