/*
 * Enableable component holding the position that triggered the scare. It can be switched on or off
 * without a structural change.
 */
using Unity.Entities;
using Unity.Mathematics;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct ProcessScaryRunningTag : IComponentData, IQueryTypeParameter, IEnableableComponent
    {
        public float3 TriggerPosition;
    }
}
