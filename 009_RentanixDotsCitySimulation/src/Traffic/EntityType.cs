/*
 * Traffic entity kinds that combine hybrid or pure entities with physics modes. The values are
 * explicit and do not follow declaration order.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    public enum EntityType
    {
        HybridEntitySimplePhysics = 0,
        HybridEntityCustomPhysics = 1,
        HybridEntityMonoPhysics = 5,
        PureEntityCustomPhysics = 2,
        PureEntitySimplePhysics = 3,
        PureEntityNoPhysics = 4,
    }
}
