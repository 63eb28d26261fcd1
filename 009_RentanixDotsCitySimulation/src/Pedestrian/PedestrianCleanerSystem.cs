/*
 * Runs a one-shot cleanup: when Clear is called, each pedestrian entity with movement settings and
 * a disabled PooledEventTag is passed to PoolEntityUtils.DestroyEntity through a parallel command
 * buffer. The system starts disabled and turns itself off after one update.
 */
using Rentanix.DotsCity.Core;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Entities;
using UnityEngine.Scripting;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    public partial class PedestrianCleanerSystem : BeginSimulationSystemBase
    {
        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // Starts off so no cleanup runs until Clear is called.
            Enabled = false;
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var commandBuffer = GetParallelCommandBuffer();

            new CleanJob()
            {
                CommandBuffer = commandBuffer,
            }.ScheduleParallel();

            AddCommandBufferForProducer();

            // Waits for the job so every command is recorded before this update ends.
            Dependency.Complete();

            Enabled = false;
        }

        /// <summary>
        /// Only enables the system, so the cleanup happens on its next update rather than during
        /// this call.
        /// </summary>
        public void Clear()
        {
            Enabled = true;
        }

        [BurstCompile]
        [WithAll(typeof(PedestrianMovementSettings))]
        [WithDisabled(typeof(PooledEventTag))]
        public partial struct CleanJob : IJobEntity
        {
            public EntityCommandBuffer.ParallelWriter CommandBuffer;

            private void Execute(Entity entity, [ChunkIndexInQuery] int entityInQueryIndex)
            {
                // Uses the chunk index as the sort key for the parallel writer.
                PoolEntityUtils.DestroyEntity(ref CommandBuffer, entityInQueryIndex, entity);
            }
        }
    }
}
