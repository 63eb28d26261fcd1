using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    /// <summary>
    /// Level sections load within DistanceForStreamingInSQ of the cull point and unload beyond
    /// DistanceForStreamingOutSQ (both squared).
    /// </summary>
    public struct StreamingLevelConfig : IComponentData
    {
        public bool StreamingIsEnabled;
        public float DistanceForStreamingInSQ;
        public float DistanceForStreamingOutSQ;
    }
}
