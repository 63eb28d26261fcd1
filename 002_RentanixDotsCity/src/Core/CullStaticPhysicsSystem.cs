/*
 * Selects static physics bodies of physics world 0 that are out of camera view and have the
 * permitted-range or culled tag enabled. For them it schedules a parallel job that writes
 * commands, which the begin-simulation buffer plays back when it next runs. Because of
 * DisableAutoCreation, the system exists only once some code creates it explicitly.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Physics;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Parks culled static bodies of physics world 0 in world 10, where nothing simulates them.
    /// </summary>
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    public partial struct CullStaticPhysicsSystem : ISystem
    {
        private EntityQuery cullQuery;

        public void OnCreate(ref SystemState state)
        {
            // WithNone and WithAny test enabled bits: the in-view and pre-init tags must be off,
            // and at least one of the range and culled tags must be on.
            cullQuery = SystemAPI.QueryBuilder()
                .WithNone<InViewOfCameraTag, PreInitInCameraTag>()
                .WithAny<InPermittedRangeTag, CulledEventTag>()
                .WithAll<PhysicsWorldIndex, CullPhysicsTag, Unity.Transforms.Static>()
                .Build();

            cullQuery.SetSharedComponentFilter(new PhysicsWorldIndex(0));
            state.RequireForUpdate(cullQuery);
        }

        public void OnUpdate(ref SystemState state)
        {
            var ecbSingleton = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>();

            state.Dependency = new CullStaticPhysicsJob()
            {
                CommandBuffer = ecbSingleton.CreateCommandBuffer(state.WorldUnmanaged).AsParallelWriter(),
            }.ScheduleParallel(cullQuery, state.Dependency);
        }
    }
}
