using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// On a lane node: the pedestrian nodes whose crosswalk crosses its road.
    /// </summary>
    public struct ConnectedPedestrianNodeElement : IBufferElementData
    {
        public Entity PedestrianNodeEntity;
    }
}
