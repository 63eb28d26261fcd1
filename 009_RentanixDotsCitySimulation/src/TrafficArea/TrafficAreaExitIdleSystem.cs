/*
 * Puts cars that have a driver and are waiting for a traffic area exit, but are neither idle nor
 * moving to the exit, into the WaitForExitArea idle state, using a Burst job scheduled every
 * update.
 */
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Burst;
using Unity.Entities;
using Unity.Jobs;
using static Unity.Entities.SystemAPI;

namespace Rentanix.DotsCity.Simulation.TrafficArea
{
    [BurstCompile]
    [UpdateInGroup(typeof(TrafficAreaSimulationGroup))]
    public partial struct TrafficAreaExitIdleSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // Matches only entities whose idle and moving-to-exit tags exist but are disabled, so
            // cars already idle or already heading out are skipped.
            updateQuery = SystemAPI.QueryBuilder()
                .WithDisabled<TrafficIdleTag, TrafficMovingToExitTag>()
                .WithAll<TrafficWaitForExitTag, Car.HasDriverTag>()
                .Build();

            // OnUpdate is skipped entirely while no entity matches this query.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var exitIdleJob = new ExitIdleJob();
            // Schedule runs the job on a single worker thread, chained after earlier jobs through
            // the dependency handle.
            state.Dependency = exitIdleJob.Schedule(state.Dependency);
        }

        [WithAll(typeof(Car.HasDriverTag), typeof(TrafficWaitForExitTag))]
        [WithDisabled(typeof(TrafficIdleTag), typeof(TrafficMovingToExitTag))]
        [BurstCompile]
        public partial struct ExitIdleJob : IJobEntity
        {
            private void Execute(ref TrafficStateComponent stateComponent, EnabledRefRW<TrafficIdleTag> trafficIdleTagRW)
            {
                // Passing the writable enabled handle lets AddIdleState act on the idle tag even
                // though the query selected it as disabled.
                stateComponent.AddIdleState(ref trafficIdleTagRW, TrafficIdleState.WaitForExitArea);
            }
        }
    }
}
