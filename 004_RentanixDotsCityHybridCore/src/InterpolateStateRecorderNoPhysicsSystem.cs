/*
 * At the start of each fixed simulation step, this records the step's elapsed and delta time in a
 * singleton. It also keeps a two-sample pose history for entities that have a LocalTransform and a
 * CopyTransformToGameObject component, whether that component is enabled or not. Entities without
 * the history component get one through a command buffer, with their current pose in both slots. A
 * parallel job then moves each current sample into the previous slot and stores the new pose.
 */
using Unity.Burst;
using Unity.Core;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Hybrid.Core
{
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct InterpolateStateRecorderNoPhysicsSystem : ISystem
    {
        private EntityQuery m_AddMissingQuery;
        private EntityQuery m_SaveQuery;
        private EntityQuery m_AllRelevantQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            m_AllRelevantQuery = SystemAPI.QueryBuilder().WithPresent<CopyTransformToGameObject>().WithAll<LocalTransform>().Build();
            // Excluding entities that already hold the history means each entity is seeded only
            // once.
            m_AddMissingQuery = SystemAPI.QueryBuilder().WithPresent<CopyTransformToGameObject>().WithAll<LocalTransform>().WithNone<InterpolateTransformDataNoPhysics>().Build();
            m_SaveQuery = SystemAPI.QueryBuilder().WithPresent<CopyTransformToGameObject>().WithAll<LocalTransform, InterpolateTransformDataNoPhysics>().Build();
            state.RequireForUpdate(m_AllRelevantQuery);
            state.RequireForUpdate<BeginFixedStepSimulationEntityCommandBufferSystem.Singleton>();

            // The time singleton is created only when none exists, so SetSingleton in OnUpdate
            // always has one target; it starts at zero.
            if (!SystemAPI.HasSingleton<MostRecentTrafficFixedTime>())
            {
                var entity = state.EntityManager.CreateEntity();
                state.EntityManager.AddComponentData(entity, new MostRecentTrafficFixedTime { ElapsedTime = 0.0, DeltaTime = 0.0f });
            }
        }
        

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var time = state.WorldUnmanaged.Time;
            // Each fixed step overwrites the stored values with this step's time.
            SystemAPI.SetSingleton(new MostRecentTrafficFixedTime { ElapsedTime = time.ElapsedTime, DeltaTime = time.DeltaTime });

            // The added components appear only when the buffer plays back, so the SaveJob
            // scheduled in this same update does not see those entities.
            var commandBuffer = SystemAPI.GetSingleton<BeginFixedStepSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);

            var addMissingEntities = m_AddMissingQuery.ToEntityArray(Unity.Collections.Allocator.Temp);
            var addMissingTransforms = m_AddMissingQuery.ToComponentDataArray<LocalTransform>(Unity.Collections.Allocator.Temp);
            for (var index = 0; index < addMissingEntities.Length; index++)
            {
                // Previous and current are equal, so blending between them gives the entity's own
                // pose rather than a jump from a zeroed value.
                commandBuffer.AddComponent(addMissingEntities[index], new InterpolateTransformDataNoPhysics()
                {
                    PreviousPosition = addMissingTransforms[index].Position,
                    PreviousRotation = addMissingTransforms[index].Rotation,
                    CurrentPosition = addMissingTransforms[index].Position,
                    CurrentRotation = addMissingTransforms[index].Rotation,
                });
            }
            addMissingEntities.Dispose();
            addMissingTransforms.Dispose();

            state.Dependency = new SaveJob().ScheduleParallel(m_SaveQuery, state.Dependency);
        }

        [BurstCompile]
        private partial struct SaveJob : IJobEntity
        {
            public void Execute(ref InterpolateTransformDataNoPhysics data, in LocalTransform localTransform)
            {
                // For poses A then B in two steps, this leaves previous A and current B.
                data.PreviousPosition = data.CurrentPosition;
                data.PreviousRotation = data.CurrentRotation;
                data.CurrentPosition = localTransform.Position;
                data.CurrentRotation = localTransform.Rotation;
            }
        }
    }
}
