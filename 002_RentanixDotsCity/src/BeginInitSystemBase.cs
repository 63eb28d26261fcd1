using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity
{
    /// <summary>
    /// A system whose structural changes are played back by the begin-initialization command buffer system.
    /// </summary>
    public abstract partial class BeginInitSystemBase : SystemBase
    {
        private BeginInitializationEntityCommandBufferSystem commandBufferSystem;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            commandBufferSystem = World.GetOrCreateSystemManaged<BeginInitializationEntityCommandBufferSystem>();
        }

        protected EntityCommandBuffer GetCommandBuffer() => commandBufferSystem.CreateCommandBuffer();

        protected void AddCommandBufferForProducer() => commandBufferSystem.AddJobHandleForProducer(Dependency);
    }
}
