using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Train
{
    /// <summary>
    /// A train car: the locomotive (IsParent) or a wagon following NextEntity, the car ahead of it.
    /// </summary>
    public struct TrainComponent : IComponentData
    {
        public bool IsParent;
        public Entity NextEntity;
    }
}
