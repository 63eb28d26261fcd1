using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// The action state requested for the pedestrian; the state system applies it on its next update.
    /// </summary>
    public struct NextStateComponent : IComponentData
    {
        public ActionState NextActionState;

        public NextStateComponent(ActionState nextActionState)
        {
            NextActionState = nextActionState;
        }

        public bool HasNextState => NextActionState != ActionState.Default;

        public bool CanSwitchState(ActionState actionState) => actionState != ActionState.Default;

        public bool TryToSetNextState(ActionState actionState)
        {
            if (!CanSwitchState(actionState))
            {
                return false;
            }

            NextActionState = actionState;
            return true;
        }

        /// <summary>
        /// The same switch for a pedestrian at its destination node, which stays its destination.
        /// </summary>
        public bool TryToSetNextState(ActionState actionState, ref DestinationComponent destinationComponent)
        {
            return TryToSetNextState(actionState);
        }
    }
}
