/*
 * Traffic group kinds, where Default, the zero value, is the only kind.
 */
namespace Rentanix.Gameplay.Road
{
    public enum TrafficGroupType
    {
        Default,
    }
}
