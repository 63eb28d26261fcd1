/*
 * Managed systems derived from this base get command buffers from the begin-simulation buffer
 * system, which plays their commands back when it next runs at the start of simulation. A subclass
 * gets a buffer, schedules jobs that write into it, and then registers its Dependency so that
 * playback waits for those jobs.
 */
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity
{
    /// <summary>
    /// A system whose structural changes are played back by the begin-simulation command buffer system.
    /// </summary>
    public abstract partial class BeginSimulationSystemBase : SystemBase
    {
        private BeginSimulationEntityCommandBufferSystem commandBufferSystem;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            // OnCreate looks up the buffer system once, so every buffer handed out below belongs
            // to the same playback point.
            commandBufferSystem = World.GetOrCreateSystemManaged<BeginSimulationEntityCommandBufferSystem>();
        }

        protected EntityCommandBuffer GetCommandBuffer() => commandBufferSystem.CreateCommandBuffer();

        protected EntityCommandBuffer.ParallelWriter GetParallelCommandBuffer() => GetCommandBuffer().AsParallelWriter();

        /// <summary>
        /// Call this after scheduling the jobs that write commands, so playback completes them
        /// first.
        /// </summary>
        protected void AddCommandBufferForProducer() => commandBufferSystem.AddJobHandleForProducer(Dependency);
    }
}
