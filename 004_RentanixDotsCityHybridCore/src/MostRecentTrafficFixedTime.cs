using Unity.Entities;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// The time of the last fixed step.
    /// </summary>
    public struct MostRecentTrafficFixedTime : IComponentData
    {
        public double ElapsedTime;
        public float DeltaTime;
    }
}
