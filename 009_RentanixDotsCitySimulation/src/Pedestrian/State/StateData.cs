/*
 * Pairs a source ActionState with a NextStates value and a StateType, which is one of default,
 * external system, additive or additive-any.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    public enum StateType
    {
        Default,
        ExternalSystem,
        Additive,
        AdditiveAny
    }

    public struct StateData : IComponentData, IQueryTypeParameter
    {
        public ActionState SourceState;
        public ActionState NextStates;
        public StateType StateType;
    }
}
