using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// One path leaving a lane node: its global index and the lane node it reaches.
    /// </summary>
    public struct PathConnectionElement : IBufferElementData
    {
        public int GlobalPathIndex;
        public Entity ConnectedNodeEntity;
    }
}
