/*
 * For entities that still have path local avoidance enabled while their navigation tag is
 * disabled, the system empties their avoidance path points and resets their avoidance state during
 * the late event group. It runs only when such entities exist and schedules one single-threaded
 * job over them.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    using Rentanix.DotsCity.Simulation.Npc.Navigation;
    using Unity.Burst;
    using Unity.Entities;

    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(LateEventGroup))]
    [BurstCompile]
    public partial struct ForceDisableAvoidanceSystem : ISystem
    {
        private EntityQuery pedestrianGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            // The query uses the same filter as the job's attributes, so RequireForUpdate skips
            // updates when no entity matches.
            pedestrianGroup = SystemAPI.QueryBuilder()
                .WithAll<PathLocalAvoidanceEnabledTag>()
                .WithDisabled<EnabledNavigationTag>()
                .Build();

            state.RequireForUpdate(pedestrianGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var job = new ForceAvoidanceJob();
            // Chaining on state.Dependency orders this job after earlier scheduled jobs.
            state.Dependency = job.Schedule(state.Dependency);
        }

        [WithAll(typeof(PathLocalAvoidanceEnabledTag))]
        [WithDisabled(typeof(EnabledNavigationTag))]
        [BurstCompile]
        private partial struct ForceAvoidanceJob : IJobEntity
        {
            private void Execute(ref DynamicBuffer<PathPointAvoidanceElement> pathBuffer, ref NavAgentComponent navAgentComponent, ref NavAgentSteeringComponent navAgentSteeringComponent, EnabledRefRW<PathLocalAvoidanceEnabledTag> pathLocalAvoidanceEnabledTagRW)
            {
                pathBuffer.Clear();
                // Agent, steering and tag state are passed to the routine shared with
                // DisableAvoidanceSystem.
                DisableAvoidanceSystem.ClearAvoidance(ref navAgentComponent, ref navAgentSteeringComponent, ref pathLocalAvoidanceEnabledTagRW);
            }
        }
    }
}
