/*
 * Serializable holder that pairs a pedestrian node with its own index and its neighbour indices
 * (-1 for none); hashing uses only the index.
 */
using Rentanix.Gameplay.Road;
using System;

namespace Rentanix.DotsCity.RuntimeRoad.Custom
{
    [Serializable]
    public class PedestrianNodeDataPacked
    {
        public int Index;
        public PedestrianNodeData Data;
        public int Previous = -1;
        public int Next = -1;

        public override int GetHashCode()
        {
            return Index;
        }
    }
}
