/*
 * Supplies an array of component types for runtime entity setup.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    public interface IRuntimeEntityComponentSetProvider
    {
        ComponentType[] GetComponentSet();
    }
}
