/*
 * Destroys each entity whose LifeTimeComponent timestamp has passed, comparing it against the
 * world's elapsed time in a parallel job. Destruction is recorded in a command buffer and takes
 * effect when the begin-initialization buffer system plays it back. The system is excluded from
 * automatic world creation, so it runs only once it is added explicitly.
 */
using Rentanix.DotsCity.Core.Destroy;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    [UpdateInGroup(typeof(DestroyGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    public partial struct LifeTimeEntitySystem : ISystem
    {
        EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
               .WithAll<LifeTimeComponent>()
               .Build();
            
            // Skips updates entirely while no entity carries the component.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            new LifetimeJob
            {
                CommandBuffer = SystemAPI.GetSingleton<BeginInitializationEntityCommandBufferSystem.Singleton>()
                .CreateCommandBuffer(state.WorldUnmanaged)
                .AsParallelWriter(),

                currentTime = (float)state.WorldUnmanaged.Time.ElapsedTime
            }.ScheduleParallel();
        }

        [BurstCompile]
        public partial struct LifetimeJob : IJobEntity
        {
            public EntityCommandBuffer.ParallelWriter CommandBuffer;
            [ReadOnly]
            public float currentTime;

            private void Execute(Entity entity, [ChunkIndexInQuery] int entityInQueryIndex, in LifeTimeComponent lifeTimeComponent)
            {
                // The check is inclusive: a timestamp of 12.0 is met once elapsed time reaches
                // 12.0.
                if (currentTime >= lifeTimeComponent.DestroyTimeStamp)
                {
                    CommandBuffer.DestroyEntity(entityInQueryIndex, entity);
                }
            }
        }
    }
}
