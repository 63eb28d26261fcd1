using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    /// <summary>
    /// The road scene's singleton: Hash128 is the ID of the scene whose sections hold the roads.
    /// </summary>
    public struct RoadSceneData : IComponentData
    {
        public Hash128 Hash128;
    }
}
