/*
 * Chooses whether a pedestrian entity is created with or without physics.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public enum EntityType
    {
        NoPhysics,
        Physics
    }
}
