using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Where a new pedestrian stands, where it walks to, and its skin.
    /// </summary>
    public struct SpawnParams
    {
        public DestinationComponent DestinationComponent;
        public RigidTransform RigidTransform;
        public uint Seed;
        public int SkinIndex;
    }
}
