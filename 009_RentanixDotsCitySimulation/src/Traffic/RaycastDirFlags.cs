/*
 * Byte-sized raycast directions, where left and right use separate bits.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    public enum RaycastDirFlags : byte
    {
        Default = 0,
        LateralLeft = 1,
        LateralRight = 2,
    }
}
