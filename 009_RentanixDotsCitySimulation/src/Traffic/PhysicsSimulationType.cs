/*
 * Physics simulation choices: custom DOTS, hybrid mono, or simple.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    public enum PhysicsSimulationType
    {
        CustomDots = 0,
        HybridMono = 1,
        Simple = 2
    }
}
