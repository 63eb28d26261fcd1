/*
 * Each frame in the initialization group, reads the single cull point's world position and
 * schedules StreamingJob over all scene sections. The job is chained onto the system's dependency
 * so later work waits for it. Its additions and removals of RequestSceneLoaded are played back
 * later by the begin-initialization command buffer system.
 */
using Rentanix.DotsCity.Core;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    [UpdateInGroup(typeof(InitGroup))]
    [BurstCompile]
    public partial struct StreamingSceneSystem : ISystem
    {
        EntityQuery cullPointGroup;

        public void OnCreate(ref SystemState state)
        {
            cullPointGroup = state.GetEntityQuery(ComponentType.ReadOnly<LocalToWorld>(), ComponentType.ReadOnly<CullPointTag>());

            state.RequireForUpdate<RoadSceneData>();
            state.RequireForUpdate<StreamingLevelConfig>();
            state.RequireForUpdate(cullPointGroup);

            // The system starts disabled, so OnUpdate does not run until Enabled is set to true,
            // even after the required singletons exist.
            state.Enabled = false;
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var streamingLevelConfig = SystemAPI.GetSingleton<StreamingLevelConfig>();

            // Streaming can be switched off through the config without disabling the system.
            if (!streamingLevelConfig.StreamingIsEnabled) return;

            var cullPointLocalToWorld = cullPointGroup.GetSingleton<LocalToWorld>();
            var cullPosition = cullPointLocalToWorld.Position;
            var sceneData = SystemAPI.GetSingleton<RoadSceneData>();

            StreamingJob streamingJob = new StreamingJob()
            {
                CommandBuffer = SystemAPI.GetSingleton<BeginInitializationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged),
                CullPosition = cullPosition,
                MainSectionGUID = sceneData.Hash128,
                RequestSceneLoadedLookup = SystemAPI.GetComponentLookup<RequestSceneLoaded>(true),
                StreamingLevelConfig = streamingLevelConfig
            };

            // Scheduled single-threaded, which matches the command buffer's non-parallel writer.
            var streamingJobHandle = streamingJob.Schedule(state.Dependency);

            state.Dependency = streamingJobHandle;
        }
    }
}
