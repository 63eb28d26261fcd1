using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    /// <summary>
    /// The scene that holds the road: its main section is never streamed with the level.
    /// </summary>
    public struct RoadSceneData : IComponentData
    {
        public Hash128 Hash128;
    }
}
