/*
 * Applies each pedestrian's pending next action state once per update. The request is consumed,
 * the movement state is looked up in the MovementStateActionBindingData table, the speed follows
 * from the movement state, and IdleTag and HasTargetTag are switched. Next states are requested by
 * ProcessDefaultNodeSystem, which runs before this system.
 */
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// Applies requested next states: the action state, its movement state (MovementStateActionBindingData) and speed.
    /// An idle state stops the pedestrian with IdleTag; a moving state sends it on to its destination.
    /// </summary>
    [UpdateInGroup(typeof(SimulationGroup))]
    [UpdateAfter(typeof(ProcessDefaultNodeSystem))]
    [DisableAutoCreation]
    public partial struct PedestrianStateSystem : ISystem
    {
        private EntityQuery bindingQuery;

        public void OnCreate(ref SystemState state)
        {
            bindingQuery = SystemAPI.QueryBuilder().WithAll<MovementStateActionBindingData>().Build();
            // CommonStateData is read as a singleton, so the system updates only when it exists
            // and some pedestrian has both state components.
            state.RequireForUpdate<CommonStateData>();
            state.RequireForUpdate(SystemAPI.QueryBuilder().WithAll<NextStateComponent, StateComponent>().Build());
        }

        public void OnUpdate(ref SystemState state)
        {
            // Run finishes the job on this thread before returning, so the TempJob array can be
            // disposed right after it.
            var bindings = bindingQuery.ToComponentDataArray<MovementStateActionBindingData>(Allocator.TempJob);

            new SwitchStateJob
            {
                Bindings = bindings,
                CommonStateData = SystemAPI.GetSingleton<CommonStateData>(),
                MovementStateChangedLookup = SystemAPI.GetComponentLookup<MovementStateChangedEventTag>(),
            }.Run();

            bindings.Dispose();
        }

        [WithPresent(typeof(IdleTag), typeof(HasTargetTag))]
        private partial struct SwitchStateJob : IJobEntity
        {
            [ReadOnly]
            public NativeArray<MovementStateActionBindingData> Bindings;
            public CommonStateData CommonStateData;
            public ComponentLookup<MovementStateChangedEventTag> MovementStateChangedLookup;

            /// <summary>
            /// WithPresent makes the job visit entities whose IdleTag or HasTargetTag is disabled
            /// too, so these handles can turn the tags on as well as off.
            /// </summary>
            private void Execute(Entity entity, ref StateComponent stateComponent, ref NextStateComponent nextStateComponent, ref PedestrianMovementSettings movementSettings,
                EnabledRefRW<IdleTag> idleTagRW, EnabledRefRW<HasTargetTag> hasTargetTagRW)
            {
                // With no pending request, the state, speed and tags are left untouched.
                if (!nextStateComponent.HasNextState)
                {
                    return;
                }

                var actionState = nextStateComponent.NextActionState;
                nextStateComponent = default;
                stateComponent.ActionState = actionState;
                stateComponent.PreviousMovementState = stateComponent.MovementState;
                // Idle is the fallback when no binding lists this action state. The loop never
                // breaks, so if several bindings match, the last one wins.
                stateComponent.MovementState = MovementState.Idle;

                for (int i = 0; i < Bindings.Length; i++)
                {
                    if (Bindings[i].PedestrianActionState == actionState)
                    {
                        stateComponent.MovementState = Bindings[i].PedestrianMovementState;
                    }
                }

                // A skinned pedestrian's animator follows its movement state.
                if (stateComponent.MovementState != stateComponent.PreviousMovementState && MovementStateChangedLookup.HasComponent(entity))
                {
                    MovementStateChangedLookup.SetComponentEnabled(entity, true);
                }

                movementSettings.CurrentMovementSpeed = stateComponent.MovementState switch
                {
                    MovementState.Walking => movementSettings.WalkingValue,
                    MovementState.Running => movementSettings.RunningValue,
                    _ => 0,
                };
                // For example, Running with a RunningValue of 3 gives a speed of 3 and a square of
                // 9. Idle or any other state gives 0 and 0.
                movementSettings.CurrentMovementSpeedSQ = movementSettings.CurrentMovementSpeed * movementSettings.CurrentMovementSpeed;

                // IdleStates is a bit mask, and any shared bit stops the pedestrian while leaving
                // HasTargetTag as it is. A non-idle action with no bound movement leaves both tags
                // unchanged.
                if ((CommonStateData.IdleStates & actionState) != 0)
                {
                    idleTagRW.ValueRW = true;
                }
                else if (stateComponent.MovementState != MovementState.Idle)
                {
                    idleTagRW.ValueRW = false;
                    hasTargetTagRW.ValueRW = true;
                }
            }
        }
    }
}
