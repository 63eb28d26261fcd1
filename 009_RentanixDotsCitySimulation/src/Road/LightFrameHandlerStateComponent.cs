/*
 * Stores the LightState currently held by a light frame handler.
 */
using Rentanix.Gameplay.Road;
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct LightFrameHandlerStateComponent : IComponentData, IQueryTypeParameter
    {
        public LightState CurrentLightState;
    }
}
