/*
 * Buffer element linking a vehicle to one of its wheel entities.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    public struct VehicleWheel : IBufferElementData
    {
        public Entity WheelEntity;
    }
}
