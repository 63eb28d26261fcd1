/*
 * World kinds. None comes first, so it is the zero default.
 */
namespace Rentanix.DotsCity.Core
{
    public enum EntityWorldType
    {
        None,
        Main,
        Hybrid,
        HybridEntity,
        HybridPedestrian,
        PureEntity,
    }
}
