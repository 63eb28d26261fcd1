using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    public static class StateComponentExtension
    {
        public static bool IsActionState(this in StateComponent state, ActionState actionState) => state.ActionState == actionState;

        public static bool IsDefaltActionState(this in StateComponent state) => state.ActionState == ActionState.Default;

        /// <summary>
        /// True if the current state, or with includeNextState the requested next state, has one of the given states.
        /// </summary>
        public static bool HasActionState(this in StateComponent state, in NextStateComponent nextState, ActionState actionState, bool includeNextState = false)
        {
            return state.HasActionStateFlag(actionState) || (includeNextState && (nextState.NextActionState & actionState) != 0);
        }

        public static bool HasActionStateFlag(this in StateComponent state, ActionState actionState) => (state.ActionState & actionState) != 0;

        public static bool HasAnyAdditiveStateFlags(this in StateComponent state) => state.AdditiveStateFlags != ActionState.Default;

        /// <summary>
        /// Requests the pedestrian's next state; force sets it even when a switch to it is not allowed.
        /// </summary>
        public static bool TryToSetNextState(this EntityManager entityManager, Entity entity, ActionState actionState, bool force)
        {
            var nextState = entityManager.GetComponentData<NextStateComponent>(entity);
            var switched = nextState.TryToSetNextState(actionState);

            if (!switched && force)
            {
                nextState.NextActionState = actionState;
            }

            entityManager.SetComponentData(entity, nextState);
            return switched || force;
        }
    }
}
