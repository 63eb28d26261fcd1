/*
 * Plays and times out looping sounds: each frame a single-threaded job visits every entity with
 * LoopSoundData whose PooledEventTag is disabled. On the first visit it stamps an end time and
 * requests Play on the entity's SoundEventComponent. Once elapsed world time reaches that end
 * time, it releases the entity through PoolEntityUtils.
 */
using Rentanix.DotsCity.Core;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Sound
{
    [UpdateInGroup(typeof(CarSimulationGroup))]
    [BurstCompile]
    public partial struct SoundLoopSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // Matches only entities whose PooledEventTag is absent or disabled, so the system
            // skips updating when no loop sound is active.
            updateQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithNone<PooledEventTag>()
                .WithAll<LoopSoundData>()
                .Build(ref state);

            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new SoundLoopJob
            {
                CurrentTimestamp = (float)state.WorldUnmanaged.Time.ElapsedTime
            };

            state.Dependency = job.Schedule(state.Dependency);
        }

        [WithDisabled(typeof(PooledEventTag))]
        [BurstCompile]
        public partial struct SoundLoopJob : IJobEntity
        {
            [ReadOnly] public float CurrentTimestamp;

            private void Execute(ref LoopSoundData loopSoundData, ref SoundEventComponent soundEventComponent, EnabledRefRW<PooledEventTag> pooledEventTagRW)
            {
                // A zero FinishTimestamp marks a loop not yet started; at time 10 with Duration 3
                // it becomes 13.
                if (loopSoundData.FinishTimestamp == default)
                {
                    loopSoundData.FinishTimestamp = CurrentTimestamp + loopSoundData.Duration;
                    soundEventComponent.NewEvent = SoundEventType.Play;
                }

                // Checked in the same pass, so a Duration of zero or less releases the entity on
                // its first frame.
                if (loopSoundData.FinishTimestamp <= CurrentTimestamp)
                {
                    PoolEntityUtils.DestroyEntity(ref pooledEventTagRW);
                }
            }
        }
    }
}
