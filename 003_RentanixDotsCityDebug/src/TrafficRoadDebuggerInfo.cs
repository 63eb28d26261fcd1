using Unity.Entities;

namespace Rentanix.DotsCity.Debug
{
    /// <summary>
    /// Marks a road debugger entity while it lives; its TrafficRoadDebuggerCleanup outlives it.
    /// </summary>
    public struct TrafficRoadDebuggerInfo : IComponentData
    {
    }
}
