/*
 * Three overloads return an entity to its pool by enabling PooledEventTag. The first does it in
 * place through an enabled ref inside a job. The second records it in a command buffer. The third
 * records it in a parallel writer, whose sort key fixes the playback order among jobs.
 */
using System.Runtime.CompilerServices;
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Pooled entities are never destroyed: enabling PooledEventTag hands them back to their pool.
    /// </summary>
    public static class PoolEntityUtils
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void DestroyEntity(ref EnabledRefRW<PooledEventTag> pooledEventTagRW)
        {
            pooledEventTagRW.ValueRW = true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void DestroyEntity(ref EntityCommandBuffer commandBuffer, Entity entity)
        {
            commandBuffer.SetComponentEnabled<PooledEventTag>(entity, true);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void DestroyEntity(ref EntityCommandBuffer.ParallelWriter commandBuffer, int sortKey, Entity entity)
        {
            commandBuffer.SetComponentEnabled<PooledEventTag>(sortKey, entity, true);
        }
    }
}
