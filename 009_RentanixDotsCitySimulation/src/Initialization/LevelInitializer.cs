using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Level.Props;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Initialization
{
    /// <summary>
    /// Starts the level in the default world when the bootstrap initializes the scene: the props
    /// systems (damage, light props going dark, reset of culled damaged props, their physics coming
    /// back) and the streaming of level sections.
    /// </summary>
    public class LevelInitializer : InitializerBase
    {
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
        }
    }
}
