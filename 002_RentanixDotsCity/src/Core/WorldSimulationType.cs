/*
 * Simulation types; DOTS is the only value and therefore the zero default.
 */
namespace Rentanix.DotsCity.Core
{
    public enum WorldSimulationType
    {
        DOTS,
    }
}
