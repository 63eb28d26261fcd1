using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Enabled while the pedestrian avoids an obstacle along its path points.
    /// </summary>
    public struct PathLocalAvoidanceEnabledTag : IComponentData, IEnableableComponent
    {
    }
}
