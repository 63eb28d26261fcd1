/*
 * Manually created system that finds CullPhysicsTag entities whose PhysicsWorldIndex is 10 and
 * that are now in view or pre-init in camera, with no range, culled or custom-cull tag. It runs
 * RevertPhysicsJob on them using a command buffer and read-only component lookups.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Physics;
using Unity.Physics.GraphicsIntegration;
using Unity.Transforms;

namespace Rentanix.DotsCity.Core
{
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct RevertCulledPhysicsSystem : ISystem
    {
        private EntityQuery revertQuery;

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            revertQuery = SystemAPI.QueryBuilder()
                        .WithNone<InPermittedRangeTag, CulledEventTag, CustomCullPhysicsTag>()
                        .WithAny<InViewOfCameraTag, PreInitInCameraTag>()
                        .WithAll<CullPhysicsTag, PhysicsWorldIndex>()
                        .Build();

            // Limits the query to entities that carry the world index set by CullStaticPhysicsJob.
            revertQuery.SetSharedComponentFilter(new PhysicsWorldIndex()
            {
                Value = 10u
            });

            // The system skips its update whenever no entity matches the filtered query.
            state.RequireForUpdate(revertQuery);
        }

        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            // Commands recorded here are played back by BeginSimulationEntityCommandBufferSystem,
            // not immediately.
            var ecbSingleton = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>();

            var job = new RevertPhysicsJob()
            {
                CommandBuffer = ecbSingleton.CreateCommandBuffer(state.WorldUnmanaged),
                VelocityLookup = SystemAPI.GetComponentLookup<VelocityComponent>(true),
                PhysicsVelocityLookup = SystemAPI.GetComponentLookup<PhysicsVelocity>(true),
                StaticLookup = SystemAPI.GetComponentLookup<Static>(true),
                PhysicsGraphicalInterpolationLookup = SystemAPI.GetComponentLookup<PhysicsGraphicalInterpolationBuffer>(true),
            };

            // Run executes the job synchronously on the main thread over revertQuery, so the
            // non-parallel command buffer is used safely.
            job.Run(revertQuery);
        }
    }
}
