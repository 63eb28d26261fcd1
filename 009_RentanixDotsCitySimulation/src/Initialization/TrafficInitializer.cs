using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Custom;
using Rentanix.DotsCity.Simulation.Factory.Traffic;
using Rentanix.DotsCity.Simulation.Ground;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.Simulation.Traffic.Obstacle;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Rentanix.DotsCity.Simulation.Train;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Initialization
{
    /// <summary>
    /// Registers the traffic systems in the default world when the bootstrap initializes the
    /// scene: the spawner, driver profiles, start-up, speed limit, rotation speed, obstacles (cars
    /// ahead, lights, pedestrians crossing), lane changes, driver input (eased by the driver profile
    /// with random behaviour on), culling of cars stuck too long (with the anti-stuck config), box
    /// casts for obstacles (with the raycast config; through PhysX for hybrid mono-physics cars), custom destinations and the simple or advanced
    /// avoidance of cars that block each other (with avoidance support), the back-off of stuck mono-physics cars (with the collision config),
    /// movement and the choice of the next path; parking (aligning with the parking point, taking it,
    /// the stay and the driver starting the car); the trains' speed and their movement through their
    /// rigidbodies; public vehicles spawned on their routes, following them, at their stations, and the clean-up of public routes and stations;
    /// the run-time conversion of the car prefabs (when the traffic settings ask for it), the wheels'
    /// spin, steering and culling (custom-physics cars through the wheel model), the hulls from the scene's car pool and the mono-physics sync.
    /// </summary>
    public class TrafficInitializer : InitializerBase
    {
        [UnityEngine.SerializeField] private TrafficCarPoolGlobal trafficCarPoolGlobal;

        public TrafficCarPoolGlobal TrafficCarPoolGlobal { get => trafficCarPoolGlobal; set => trafficCarPoolGlobal = value; }

        public override void Initialize()
        {
            World.DefaultGameObjectInjectionWorld.GetExistingSystemManaged<TrafficEntityRuntimeConversionSystem>().Enabled = true;
            DefaultWorldUtils.CreateAndAddSystemManaged<TrafficSpawnerSystem, SpawnerGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficSwitchTargetNodeSystem, TrafficProcessNodeGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficBehaviorInitSystem, PreEarlyJobGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficStartInitSystem, PreEarlyJobGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficSpeedLimitSystem, EarlyJobGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficObstacleSystem, TrafficSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficChangeLaneSystem, TrafficSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficChangeLaneTargetSystem, TrafficLateSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<NpcHashMapSystem, HashMapGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<CarHashMapSystem, HashMapGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficNpcCalculateObstacleSystem, HashMapGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficSpeedRotationSystem, PreEarlyJobGroup>();

            // With random driver behaviour every car gets a driver profile, and its input eases in.
            if (HasCustomBehavior())
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficInputBehaviorSystem, TrafficInputGroup>();
            }
            else
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficInputSystem, TrafficInputGroup>();
            }

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficVehicleCustomInputSystem, TrafficInputGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficProcessMovementDataSystem, TrafficFixedUpdateGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficAlignmentAtNodeSystem, TrafficFixedUpdateGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficEnterParkingNodeSystem, MainThreadEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficIdleAtParkingNodeSystem, MainThreadEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<EnterParkingCarSystem, MainThreadEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficAvoidanceEventPlaybackSystem, MainThreadEventPlaybackGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficCustomDestinationSystem, SimulationGroup>();

            // With avoidance support, cars that block each other resolve it as the collision config's avoidance type says.
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

            if (entityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficGeneralSettingsReference>()).TryGetSingleton<TrafficGeneralSettingsReference>(out var general) && general.Config.Value.AvoidanceSupport)
            {
                if (entityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficCollisionConfigReference>()).TryGetSingleton<TrafficCollisionConfigReference>(out var collision)
                    && collision.Config.Value.AvoidanceType == TrafficCollisionConfigAuthoring.AvoidanceType.Advanced)
                {
                    DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficAdvancedAvoidanceSystem, TrafficSimulationGroup>();
                }
                else
                {
                    DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficAvoidanceSystem, TrafficSimulationGroup>();
                }
            }

            // Stuck cars are culled when the sub-scene holds the anti-stuck config.
            if (Has<TrafficAntistuckConfigReference>())
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficCullStuckedSystem, LateEventGroup>();
            }

            // With the raycast config, cars also box-cast ahead unless the settings say CalculateOnly;
            // in Hybrid mode toward the custom raycast targets the selectors switch on and off.
            // Hybrid mono-physics cars cast through PhysX, and the collider hit gives the obstacle.
            var hasCommon = entityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficCommonSettingsConfigBlobReference>())
                .TryGetSingleton<TrafficCommonSettingsConfigBlobReference>(out var common);
            var mode = hasCommon ? common.Reference.Value.DetectObstacleMode : DetectObstacleMode.CalculateOnly;
            var mono = hasCommon && common.Reference.Value.EntityType == EntityType.HybridEntityMonoPhysics;

            if (Has<RaycastConfigReference>() && mode != DetectObstacleMode.CalculateOnly)
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficEnableRaycastSystem, RaycastGroup>();

                if (mono)
                {
                    DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficMonoRaycastObstacleSystem, RaycastGroup>();
                    DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficMonoRaycastTargetSetterSystem, BeginSimulationGroup>();
                }
                else
                {
                    DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficRaycastObstacleSystem, RaycastGroup>();
                }

                if (mode == DetectObstacleMode.Hybrid)
                {
                    DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficRaycastEnableCustomTargetSelectorSystem, MainThreadEventGroup>();
                    DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficRaycastDisableCustomTargetSelectorSystem1, MainThreadEventGroup>();
                    DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficRaycastDisableCustomTargetSelectorSystem2, MainThreadEventGroup>();
                }
            }

            // Hybrid mono-physics cars that stay stuck while trying to drive back off (with the collision config).
            if (mono && Has<TrafficCollisionConfigReference>())
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficMonoCollisionSystem, PreEarlyJobGroup>();
            }

            DefaultWorldUtils.CreateAndAddSystemManaged<TrainWagonInitSystem, MainThreadInitGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<TrainWagonFollowSystem, TrafficFixedUpdateGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrainSpeedSystem, TrafficFixedUpdateGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrainMonoMovementSystem, BeforePhysXFixedStepGroup>();

            // Public vehicles are spawned and follow their routes when the sub-scene holds public routes.
            if (Has<TrafficPublicRouteSettings>())
            {
                DefaultWorldUtils.CreateAndAddSystemManaged<TrafficPublicSpawnerSystem, SpawnerGroup>();
                RegisterFixedRouteSystems();
            }

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficPublicStationSystem, TrafficProcessNodeGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficPublicRouteCleanerSystem, CleanupGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficPublicStationCleanupSystem, CleanupGroup>();

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<CarSimpleWheelSystem, TrafficFixedUpdateGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficDisableWheelSystem, SimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficCullWheelSystem, LateEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<TrafficEnableWheelSystem, LateSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<VehicleInputSystem, TrafficInputGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<VehicleToWheelsSystem, PhysicsSimGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<WheelContactSystem, PhysicsSimGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<TrafficHybridMonoSyncSystem, MonoSyncGroup>();

            if (trafficCarPoolGlobal != null)
            {
                DefaultWorldUtils.CreateAndAddSystemManaged<TrafficInitializeHybridHullSystem, StructuralSystemGroup>().Initialize(trafficCarPoolGlobal);
                DefaultWorldUtils.CreateAndAddSystemManaged<TrafficUnloadHybridHullSystem, StructuralSystemGroup>().Initialize(trafficCarPoolGlobal);
            }
        }

        private static bool HasCustomBehavior()
        {
            var query = World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<TrafficBehaviorConfigReference>());
            return query.TryGetSingleton<TrafficBehaviorConfigReference>(out var config) && config.Config.Value.CustomBehavior;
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

        private static bool Has<T>() where T : unmanaged, IComponentData =>
            World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).CalculateEntityCount() > 0;
    }
}
