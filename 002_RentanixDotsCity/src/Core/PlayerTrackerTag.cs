/*
 * Empty tag component with no data, used only for marking entities.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    public struct PlayerTrackerTag : IComponentData { }
}
