using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Ends talking once its stop time has come: the pedestrian leaves its custom talking animation (its movement drives
    /// its animator again) and walks on to its destination.
    /// </summary>
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [DisableAutoCreation]
    public partial struct StopTalkStateSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate(SystemAPI.QueryBuilder().WithAll<TalkComponent>().Build());
        }

        public void OnUpdate(ref SystemState state)
        {
            var commandBuffer = SystemAPI.GetSingleton<BeginSimulationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);
            var timestamp = SystemAPI.Time.ElapsedTime;

            foreach (var (talk, nextState, entity) in SystemAPI.Query<RefRO<TalkComponent>, RefRW<NextStateComponent>>().WithEntityAccess())
            {
                if (talk.ValueRO.StopTalkingTime > timestamp)
                {
                    continue;
                }

                nextState.ValueRW.TryToSetNextState(ActionState.MovingToNextTargetPoint);
                commandBuffer.RemoveComponent<TalkComponent>(entity);
                commandBuffer.RemoveComponent<CustomAnimatorStateTag>(entity);
                commandBuffer.SetComponentEnabled<ExitCustomAnimationTag>(entity, true);
            }
        }
    }
}
