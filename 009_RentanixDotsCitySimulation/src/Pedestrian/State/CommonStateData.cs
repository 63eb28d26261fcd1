/*
 * Stores one ActionState value, IdleStates, as common state data.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    public struct CommonStateData : IComponentData, IQueryTypeParameter
    {
        public ActionState IdleStates;
    }
}
