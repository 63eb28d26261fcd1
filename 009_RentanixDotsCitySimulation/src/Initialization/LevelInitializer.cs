using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.NavMesh;
using Rentanix.DotsCity.Simulation.Level.Props;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Initialization
{
    /// <summary>
    /// Starts the level in the default world when the bootstrap initializes the scene: the props
    /// systems (damage, light props going dark, reset of culled damaged props, their physics coming
    /// back), the streaming of level sections and, given their factory, the NavMesh obstacles that
    /// follow traffic cars.
    /// </summary>
    public class LevelInitializer : InitializerBase
    {
        [SerializeField] private NavMeshObstacleFactory navMeshObstacleFactory;

        public NavMeshObstacleFactory NavMeshObstacleFactory { get => navMeshObstacleFactory; set => navMeshObstacleFactory = value; }

        public override void Initialize()
        {
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PropsDamageSystem, LateEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PropsProcessDamageSystem, LateEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<LightPropDamageSystem, LateSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PropsCullSystem, LateEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PropsResetSystem, LateEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<LightPropResetSystem, LateEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<RevertCulledPropsPhysicsSystem, StructuralSystemGroup>();

            var world = World.DefaultGameObjectInjectionWorld;
            world.Unmanaged.ResolveSystemStateRef(world.GetExistingSystem<StreamingSceneSystem>()).Enabled = true;

            if (navMeshObstacleFactory != null)
            {
                DefaultWorldUtils.CreateAndAddSystemManaged<NavMeshObstacleLoader, MainThreadInitGroup>().Initialize(navMeshObstacleFactory);
            }
        }
    }
}
