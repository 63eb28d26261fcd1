/*
 * Forward setting for a path, with Default as the zero value.
 */
namespace Rentanix.Gameplay.Road
{
    public enum PathForwardType
    {
        Default,
        Forward,
        Backward,
    }
}
