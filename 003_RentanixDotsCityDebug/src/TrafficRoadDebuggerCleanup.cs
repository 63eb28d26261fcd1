using Unity.Entities;

namespace Rentanix.DotsCity.Debug
{
    /// <summary>
    /// Stays on a destroyed road debugger until TrafficRoadDebuggerCleanupSystem has unregistered it.
    /// </summary>
    public struct TrafficRoadDebuggerCleanup : ICleanupComponentData
    {
    }
}
