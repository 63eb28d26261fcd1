/*
 * Spawn limits for the blob: minimum pedestrian count, per-node maximum, maximum spawns per
 * iteration, and a minimum-to-maximum delay range.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianSpawnSettings
    {
        public int MinPedestrianCount;
        public float MaxPedestrianPerNode;
        public int MaxSpawnCountByIteration;
        public float MinSpawnDelay;
        public float MaxSpawnDelay;
    }
}
