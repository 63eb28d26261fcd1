/*
 * Schedules RevertPhysicsJob in parallel over props tagged for physics culling that are in view of
 * the camera or pre-initialised in it. Props that have a culled-event or permitted-range tag are
 * left out. The job reads velocity, static and interpolation data read-only and records its
 * changes in a command buffer. DisableAutoCreation means the system runs only if it is created
 * explicitly.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Common;
using Rentanix.DotsCity.Simulation.Systems;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    [BurstCompile]
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    [DisableAutoCreation]
    public partial struct RevertCulledPropsPhysicsSystem : ISystem
    {
        private EntityQuery revertQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            revertQuery = SystemAPI
                .QueryBuilder()
                .WithAll<PropsComponent, CullPhysicsTag, PhysicsWorldIndex, CustomCullPhysicsTag>()
                .WithAny<InViewOfCameraTag, PreInitInCameraTag>()
                .WithNone<CulledEventTag, InPermittedRangeTag>()
                .Build();

            // Only entities whose shared PhysicsWorldIndex value equals 10 match the query.
            revertQuery.SetSharedComponentFilter(new PhysicsWorldIndex() { Value = 10 });
            state.RequireForUpdate(revertQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Commands go to the begin-simulation buffer, so they are applied when that system
            // next plays back, not during this update.
            var commandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>();
            var cmdBuilder = commandBuffer.CreateCommandBuffer(state.WorldUnmanaged);

            state.Dependency = new RevertPhysicsJob
            {
                CommandBuffer = cmdBuilder,
                VelocityLookup = SystemAPI.GetComponentLookup<VelocityComponent>(true),
                PhysicsVelocityLookup = SystemAPI.GetComponentLookup<PhysicsVelocity>(true),
                StaticLookup = SystemAPI.GetComponentLookup<Static>(true),
                PhysicsGraphicalInterpolationLookup = SystemAPI.GetComponentLookup<Unity.Physics.GraphicsIntegration.PhysicsGraphicalInterpolationBuffer>(true),
            }.ScheduleParallel(revertQuery, state.Dependency);
        }
    }
}
