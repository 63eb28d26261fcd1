/*
 * Per-entity state: the main ActionState, additive flags of the same type, and the current and
 * previous movement states.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    public struct StateComponent : IComponentData, IQueryTypeParameter
    {
        public ActionState ActionState;
        public ActionState AdditiveStateFlags;
        public MovementState MovementState;
        public MovementState PreviousMovementState;
    }
}
