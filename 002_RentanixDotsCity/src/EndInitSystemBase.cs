using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity
{
    /// <summary>
    /// A system whose structural changes are played back by the end-initialization command buffer system.
    /// </summary>
    public abstract partial class EndInitSystemBase : SystemBase
    {
        private EndInitializationEntityCommandBufferSystem commandBufferSystem;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            commandBufferSystem = World.GetOrCreateSystemManaged<EndInitializationEntityCommandBufferSystem>();
        }

        protected EntityCommandBuffer GetCommandBuffer() => commandBufferSystem.CreateCommandBuffer();

        protected void AddCommandBufferForProducer() => commandBufferSystem.AddJobHandleForProducer(Dependency);
    }
}
