using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Rentanix.DotsCity.Simulation.Train;

namespace Rentanix.DotsCity.Simulation.Initialization
{
    /// <summary>
    /// Registers the traffic systems in the default world when the bootstrap initializes the
    /// scene: the spawner, driver profiles, start-up, speed limit, obstacles, driver input, movement and the
    /// choice of the next path; the trains' speed and their movement through their rigidbodies.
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
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrainSpeedSystem, TrafficFixedUpdateGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrainMonoMovementSystem, BeforePhysXFixedStepGroup>();
        }
    }
}
