using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Rentanix.DotsCity.Simulation.TrafficPublic;

namespace Rentanix.DotsCity.Simulation.Initialization
{
    /// <summary>
    /// Registers the traffic systems in the default world when the bootstrap initializes the
    /// scene: the spawner, driver profiles, start-up, speed limit, obstacles, driver input, movement and the
    /// choice of the next path.
    /// </summary>
    public class TrafficInitializer : InitializerBase
    {
        public override void Initialize()
        {
            DefaultWorldUtils.CreateAndAddSystemManaged<TrafficSpawnerSystem, SpawnerGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficSwitchTargetNodeSystem, TrafficProcessNodeGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficBehaviorInitSystem, PreEarlyJobGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficStartInitSystem, PreEarlyJobGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficSpeedLimitSystem, EarlyJobGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficObstacleSystem, TrafficSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficInputSystem, TrafficInputGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficProcessMovementDataSystem, TrafficFixedUpdateGroup>();
        }

        /// <summary>
        /// The systems that move cars along fixed routes: the next route node at the end of a
        /// path, and the end of a lane change on the route.
        /// </summary>
        public static void RegisterFixedRouteSystems()
        {
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficFixedRouteSwitchTargetNodeSystem, TrafficProcessNodeGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficFixedRouteChangeLaneReachedSystem, EarlyJobGroup>();
        }
    }
}
