/*
 * For static CullPhysicsTag entities that are outside the camera view but in permitted range or
 * culled, queues a change of their shared PhysicsWorldIndex to 10. RevertCulledPhysicsSystem
 * filters on that same value.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Physics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Core
{
    [WithNone(typeof(InViewOfCameraTag))]
    [WithNone(typeof(PreInitInCameraTag))]
    [WithAny(typeof(InPermittedRangeTag))]
    [WithAny(typeof(CulledEventTag))]
    [WithAll(typeof(PhysicsWorldIndex))]
    [WithAll(typeof(CullPhysicsTag))]
    [WithAll(typeof(Static))]
    [BurstCompile]
    public partial struct CullStaticPhysicsJob : IJobEntity
    {
        public EntityCommandBuffer.ParallelWriter CommandBuffer;

        private void Execute([ChunkIndexInQuery] int entityInQueryIndex, Entity entity)
        {
            // The chunk index serves as the sort key, which keeps playback order deterministic
            // across worker threads.
            CommandBuffer.SetSharedComponent(entityInQueryIndex, entity, new PhysicsWorldIndex()
            {
                Value = 10u
            });
        }
    }
}
