/*
 * Records destruction of each entity the job visits into a command buffer; removal happens at
 * playback.
 */
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    [BurstCompile]
    public partial struct DestroyEntityJob : IJobEntity
    {
        public EntityCommandBuffer commandBuffer;

        private void Execute(Entity entity)
        {
            commandBuffer.DestroyEntity(entity);
        }
    }
}
