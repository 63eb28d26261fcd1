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
    }
}
