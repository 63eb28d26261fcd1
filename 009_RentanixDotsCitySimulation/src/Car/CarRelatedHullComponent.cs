using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// The car has an entity hull among its children, whose meshes show the car's colour.
    /// </summary>
    public struct CarRelatedHullComponent : IComponentData
    {
    }
}
