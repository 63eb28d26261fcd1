using Unity.Entities;

namespace Rentanix.DotsCity.Debug
{
    /// <summary>
    /// Enabled until TrafficRoadDebuggerInitSystem has registered the debugger.
    /// </summary>
    public struct TrafficRoadDebuggerInit : IComponentData, IEnableableComponent
    {
    }
}
