/*
 * Contract that returns a PedestrianRagdoll instance for a given skin index.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public interface IPedestrianRagdollFactory
    {
        PedestrianRagdoll SpawnRagdoll(int skinIndex);
    }
}
