using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Train
{
    /// <summary>
    /// The locomotive's train: the gap in metres between two cars.
    /// </summary>
    public struct TrainDataComponent : IComponentData
    {
        public float WagonOffset;
    }
}
