/*
 * Periodically gives talking pedestrians a new random talking animation on the main thread. The
 * query covers entities with a TalkComponent whose UpdateCustomAnimationTag is disabled. For each
 * entity whose switch time has passed, the job picks a random configured talking state and a
 * random delay until the next switch. It writes the chosen state to NewAnimationState and enables
 * the tag.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(MainThreadEventGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct SwitchTalkingKeySystem : ISystem
    {
        private EntityQuery updateGroup;

        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder().WithDisabled<UpdateCustomAnimationTag>().WithAll<TalkComponent>().Build();
            // The system skips its update entirely while no entity matches the query.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var talkSpawnSettings = SystemAPI.GetSingleton<TalkSpawnSettingsReference>();

            // Run executes the job synchronously on the main thread.
            new SwitchTalkKeyJob()
            {
                TalkSpawnSettingsReference = talkSpawnSettings,
                Timestamp = (float)state.WorldUnmanaged.Time.ElapsedTime
            }.Run();
        }

        [WithDisabled(typeof(UpdateCustomAnimationTag))]
        [WithAll(typeof(TalkComponent))]
        [BurstCompile]
        partial struct SwitchTalkKeyJob : IJobEntity
        {
            [ReadOnly]
            public TalkSpawnSettingsReference TalkSpawnSettingsReference;

            [ReadOnly]
            public float Timestamp;

            void Execute(Entity entity, ref TalkComponent talkComponent, ref AnimationStateComponent animationStateComponent, EnabledRefRW<UpdateCustomAnimationTag> switchTalkingEventComponentRW)
            {
                // The switch time is still in the future, so the current talking state stays.
                if (talkComponent.SwitchTalkingTime > Timestamp)
                    return;

                // Seeding with the entity index keeps entities processed at the same timestamp
                // from getting identical picks.
                var randomGen = Timestamp.GetRandomGen(entity.Index);

                var index = randomGen.NextInt(0, TalkSpawnSettingsReference.Config.Value.TalkingStates.Length);
                var duration = randomGen.NextDouble(TalkSpawnSettingsReference.Config.Value.MinMaxSwitchDuration.x, TalkSpawnSettingsReference.Config.Value.MinMaxSwitchDuration.y);

                talkComponent.SwitchTalkingTime = Timestamp + duration;
                animationStateComponent.NewAnimationState = TalkSpawnSettingsReference.Config.Value.TalkingStates[index];

                // Enabling the tag removes the entity from this job's query until the tag is
                // disabled again.
                switchTalkingEventComponentRW.ValueRW = true;
            }
        }
    }
}
