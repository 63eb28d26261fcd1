/*
 * When Clear is called, this system runs for one update and disables itself again. That update
 * schedules a parallel job that passes every traffic entity whose PooledEventTag is disabled to
 * PoolEntityUtils.DestroyEntity through a parallel command buffer.
 */
using Rentanix.DotsCity.Core;
using Unity.Burst;
using Unity.Entities;
using Unity.Physics;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    public partial class TrafficCleanerSystem : BeginSimulationSystemBase
    {
        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // Starts disabled, so nothing is removed until Clear turns the system on.
            Enabled = false;
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var parallelEcbWriter = GetParallelCommandBuffer();

            var cleanJob = new CleanJob
            {
                CommandBuffer = parallelEcbWriter,
            };

            Dependency = cleanJob.ScheduleParallel(CheckedStateRef.Dependency);

            AddCommandBufferForProducer();

            // Completing the job here means all destroy commands are written before this update
            // ends.
            Dependency.Complete();

            // Turning the system off again makes each Clear call cause exactly one cleaning pass.
            Enabled = false;
        }

        public void Clear()
        {
            Enabled = true;
        }

        [BurstCompile]
        [WithDisabled(typeof(PooledEventTag))]
        [WithAll(typeof(TrafficTag))]
        public partial struct CleanJob : IJobEntity
        {
            public EntityCommandBuffer.ParallelWriter CommandBuffer;

            private void Execute(Entity entity, [ChunkIndexInQuery] int entityInQueryIndex)
            {
                // The chunk index is the sort key that keeps commands recorded from parallel
                // threads in a deterministic playback order.
                PoolEntityUtils.DestroyEntity(ref CommandBuffer, entityInQueryIndex, entity);
            }
        }
    }
}
