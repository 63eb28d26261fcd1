/*
 * Binds one ActionState to one MovementState, so an action maps to a movement mode.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    public struct MovementStateActionBindingData : IComponentData, IQueryTypeParameter
    {
        public ActionState PedestrianActionState;
        public MovementState PedestrianMovementState;
    }
}
